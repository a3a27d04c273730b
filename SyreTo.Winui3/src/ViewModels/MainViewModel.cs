using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using SyreTo.Core.Logging;
using SyreTo.Core.Messages;
using SyreTo.Core.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using System.Threading.Tasks;

namespace SyreTo.Winui3.ViewModels;

/// <summary>
/// ViewModel for MainWindow, listens for InitializationProgressMessage to update the InitializingInfoBar.
/// </summary>
public partial class MainViewModel : ObservableRecipient
{
    /// <summary>
    /// Application logger for structured logging.
    /// </summary>
    private readonly ILiveGalleryLogger _logger;

    /// <summary>
    /// DispatcherQueue for UI thread marshalling.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue;

    /// <summary>
    /// Gets or sets whether initialization is in progress (bound to InitializingInfoBar.IsOpen).
    /// </summary>
    [ObservableProperty]
    public partial bool IsInitializing { get; set; } = true;

    /// <summary>
    /// Gets or sets the initialization progress message text.
    /// </summary>
    [ObservableProperty]
    public partial string InitializingMessage { get; set; } = "Loading application services...";

    /// <summary>
    /// Gets or sets the InfoBar severity level.
    /// </summary>
    [ObservableProperty]
    public partial InfoBarSeverity InitializingSeverity { get; set; } = InfoBarSeverity.Informational;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainViewModel"/> class.
    /// Registers for InitializationProgressMessage via ObservableRecipient activation pattern.
    /// </summary>
    public MainViewModel(ILiveGalleryLogger logger, LiveGallerySettingsService settingsService)
    {
        _logger = logger;
        // Captures the queue of the constructing thread, so the view model must be created on the
        // UI thread. On any other thread this is null and every later TryEnqueue call fails.
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        // Setting IsActive triggers OnActivated, which registers the message handler. Messages
        // sent before this line are never received.
        IsActive = true;

        _logger.LogDebug("MainViewModel constructed - registered for InitializationProgressMessage");
    }

    /// <inheritdoc/>
    protected override void OnActivated()
    {
        // Register for InitializationProgressMessage
        Messenger.Register<InitializationProgressMessage>(this, (recipient, message) =>
        {
            _logger.LogDebug($"Received InitializationProgressMessage: {message.Message}");

            // The messenger may deliver on the sender's thread, and bound properties must change
            // on the UI thread. The result of TryEnqueue is ignored, so an update that fails to
            // enqueue is dropped.
            _dispatcherQueue.TryEnqueue(() =>
            {
                InitializingMessage = message.Message;
                InitializingSeverity = MapSeverity(message.Severity);

                // Hide InfoBar after initialization completes (all steps)
                if (message.CurrentStep >= message.TotalSteps)
                {
                    // Only a message whose CurrentStep is at or past TotalSteps starts this delay,
                    // so a repeated final message starts a second timer. Once the InfoBar is
                    // hidden, nothing here reopens it.
                    _ = Task.Delay(2000).ContinueWith(_ =>
                    {
                        // ContinueWith runs off the UI thread, so the property change is
                        // marshalled back through the captured queue.
                        _dispatcherQueue.TryEnqueue(() =>
                        {
                            IsInitializing = false;
                            _logger.LogDebug("MainViewModel: Hiding initialization InfoBar");
                        });
                    });
                }
            });
        });

        _logger.LogDebug("MainViewModel activated - listening for InitializationProgressMessage");
    }

    /// <summary>
    /// Maps SyreTo.Core.Messages.InitializationSeverity to WinUI InfoBarSeverity.
    /// </summary>
    private static InfoBarSeverity MapSeverity(InitializationSeverity severity) => severity switch
    {
        InitializationSeverity.Informational => InfoBarSeverity.Informational,
        InitializationSeverity.Warning => InfoBarSeverity.Warning,
        InitializationSeverity.Error => InfoBarSeverity.Error,
        InitializationSeverity.Success => InfoBarSeverity.Success,
        _ => InfoBarSeverity.Informational
    };
}
