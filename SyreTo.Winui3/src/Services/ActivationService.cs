/*
 * Activates the main window: it makes sure the window hosts a ShellPage, puts the title bar into
 * setup mode when the app is in setup mode, navigates to the default page, and only then awaits
 * initialization. Theme loading is started afterwards on a background task, so ActivateAsync can
 * return before the theme is applied, and theme failures are only logged. The service relies on
 * the static App.MainWindow and App.IsSetupMode that App sets up. When HandleActivationAsync runs,
 * it picks the first registered handler that accepts the arguments and then also consults the
 * default launch handler.
 */
using SyreTo.Installer.Core;
using SyreTo.Winui3.Activation;
using SyreTo.Winui3.Contracts.Services;
using SyreTo.Winui3.Services;
using SyreTo.Winui3.Views;
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SyreTo.Winui3.Services;

public class ActivationService : IActivationService
{
    /// <summary>
    /// Consulted separately from _activationHandlers, so it can run even after another handler has
    /// already handled the same arguments.
    /// </summary>
    private readonly ActivationHandler<LaunchActivatedEventArgs> _defaultHandler;
    private readonly IEnumerable<IActivationHandler> _activationHandlers;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Set only when this service creates the ShellPage; stays null if the window already had one
    /// as its content.
    /// </summary>
    private UIElement? _shell = null;

    public ActivationService(
        ActivationHandler<LaunchActivatedEventArgs> defaultHandler,
        IEnumerable<IActivationHandler> activationHandlers,
        IServiceProvider serviceProvider)
    {
        _defaultHandler = defaultHandler;
        _activationHandlers = activationHandlers;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Initialization is started before any window work so it can run alongside shell creation and
    /// navigation. Throws before touching any content if App.MainWindow has not been created.
    /// </summary>
    public async Task ActivateAsync(object activationArgs)
    {
        // 1) Get initialization going (don't await - let it run in background)
        var initializationTask = InitializeAsync();

        // 2) Ensure MainWindow/ShellPage exists - CREATE EARLY for immediate display
        if (App.MainWindow == null)
        {
            throw new Exception("The application was not initialized correctly. The MainWindow is null.");
        }

        // The cast gives null when the content is empty or is some other element, and in either
        // case a ShellPage from DI replaces it.
        var shell = App.MainWindow.Content as ShellPage;
        if (shell == null)
        {
            shell = App.GetService<ShellPage>();
            _shell = shell;
            App.MainWindow.Content = _shell;
        }

        // 3) IMMEDIATE: Navigate to appropriate page
        if (App.IsSetupMode)
        {
            // Ensure the TitleBarService reflects setup mode
            var tb = App.GetService<TitleBarService>();
            // Done before navigation so the title bar already shows setup mode when the first page
            // appears.
            tb.SetSetupMode(true);
        }

        // Reads MainWindow.Content after the possible replacement above, so navigation targets the
        // ShellPage that is now in the window.
        SyreTo.Winui3.Infrastructure.NavigationServiceHelper.NavigateToDefaultPage(App.GetService<INavigationService>(), App.IsSetupMode, App.MainWindow?.Content);

        // 4) Wait for essential initialization to complete
        await initializationTask;

        // 6) Background restoration
        _ = Task.Run(async () =>
        {
            // The task is fire-and-forget; catching here keeps a failure from going unobserved, at
            // the cost of only a log line.
            try
            {
                await StartupAsync();
                App.LogMessage("ActivationService: Theme startup complete (background)");
            }
            catch (Exception ex)
            {
                App.LogMessage($"ActivationService: Theme startup failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// In setup mode no handler runs at all, neither the registered ones nor the default.
    /// </summary>
    private async Task HandleActivationAsync(object activationArgs)
    {
        // Skip activation handlers when in setup mode
        if (App.IsSetupMode)
            return;

        // Only the first match in enumeration order runs, so registration order decides between
        // handlers that accept the same arguments.
        var activationHandler = _activationHandlers.FirstOrDefault(h => h.CanHandle(activationArgs));
        if (activationHandler != null)
        {
            await activationHandler.HandleAsync(activationArgs);
        }

        if (_defaultHandler.CanHandle(activationArgs))
        {
            await _defaultHandler.HandleAsync(activationArgs);
        }
    }

    private async Task InitializeAsync()
    {
        await Task.CompletedTask;
    }

    private async Task StartupAsync()
    {
        // Load persistent theme (light/dark/system)
        try
        {
            // Resolving through GetService yields null for a missing registration, which skips
            // theme loading instead of throwing; errors from SetRequestedThemeAsync are caught by
            // the same block.
            var themeSelector = _serviceProvider.GetService(typeof(SyreTo.Winui3.Contracts.Services.IThemeSelectorService)) as SyreTo.Winui3.Contracts.Services.IThemeSelectorService;
            if (themeSelector != null)
            {
                await themeSelector.SetRequestedThemeAsync();
            }
        }
        catch (System.Exception ex)
        {
            App.LogMessage($"ActivationService.StartupAsync: ThemeSelector resolution failed: {ex.Message}");
        }
        await Task.CompletedTask;
    }
}
