/*
 * Handles an ordinary launch outside setup mode, but only while the navigation frame shows
 * nothing, by navigating to the processing progress page with the launch arguments.
 */
using Microsoft.UI.Xaml;

using SyreTo.Winui3.Contracts.Services;
using SyreTo.Winui3.ViewModels;

namespace SyreTo.Winui3.Activation;

public class DefaultActivationHandler : ActivationHandler<LaunchActivatedEventArgs>
{
    private readonly INavigationService _navigationService;

    public DefaultActivationHandler(INavigationService navigationService)
    {
        _navigationService = navigationService;
    }

    protected override bool CanHandleInternal(LaunchActivatedEventArgs args)
    {
        if (App.IsSetupMode)
            return false;
        // A missing Frame also yields null here, so the handler still accepts the launch.
        return _navigationService.Frame?.Content == null;
    }

    protected override async Task HandleInternalAsync(LaunchActivatedEventArgs args)
    {
        // CanHandleInternal rejects setup mode, so the settings branch is reached only when
        // HandleAsync is called without a prior CanHandle check.
        string targetPage = App.IsSetupMode
            ? typeof(SettingsViewModel).FullName!
            : typeof(ProcessingProgressViewModel).FullName!;

        App.LogMessage($"DefaultActivationHandler: Navigating to {targetPage} with args '{args.Arguments}'");

        bool navigated = _navigationService.NavigateTo(targetPage, args.Arguments, false);
        App.LogMessage($"DefaultActivationHandler: Navigation result {navigated}");

        // Gives the async method an await, since navigation itself is synchronous.
        await Task.CompletedTask;
    }
}
