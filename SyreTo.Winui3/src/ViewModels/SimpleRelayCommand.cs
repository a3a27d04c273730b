/*
 * Wraps a parameterless action and an optional predicate as an ICommand that ignores the command
 * parameter; bound controls learn of availability changes only when RaiseCanExecuteChanged is
 * called.
 */
using System;

namespace SyreTo.Winui3.ViewModels;
using System;
using System.Windows.Input;

public class SimpleRelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public SimpleRelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate the command always reports itself executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
