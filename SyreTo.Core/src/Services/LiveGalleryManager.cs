using CommunityToolkit.Mvvm.Messaging;
using SyreTo.Core.Configuration;
using SyreTo.Core.DataBase;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Messages;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using SyreTo.Core.Services.Telemetry;

namespace SyreTo.Core.Services;

/// <summary>
/// Top-level host of the library services: holds the settings, telemetry and logger it is given,
/// and on InitializeAsync creates the database service and the ingestion orchestrator.
/// </summary>
public sealed class LiveGalleryManager : ILiveGalleryManager
{
    /// <summary>Start time of this process, used in log file names.</summary>
    public static string SessionTimestamp { get; } = DateTime.Now.ToString("yyyyMMdd_HHmmss");

    private readonly ILiveGalleryLogger _logger;
    private readonly bool _applyMigrations;
    private readonly IMigrationSettingsPathProvider _migrationSettingsPathProvider;

    public LiveGalleryManager(
        LiveGallerySettings settings,
        ITelemetryService telemetry,
        ILiveGalleryLogger logger,
        bool applyMigrations = false,
        IMigrationSettingsPathProvider? migrationSettingsPathProvider = null)
    {
        LiveGallerySettings = settings ?? throw new ArgumentNullException(nameof(settings));
        TelemetryService = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _applyMigrations = applyMigrations;
        _migrationSettingsPathProvider = migrationSettingsPathProvider ?? new DefaultMigrationSettingsPathProvider();
    }

    public LiveGallerySettings LiveGallerySettings { get; }
    public ITelemetryService TelemetryService { get; }
    public DatabaseService DatabaseService { get; private set; }
    public IServiceOrchestrator ServiceOrchestrator { get; private set; }

    /// <summary>
    /// Creates DatabaseService and ServiceOrchestrator (migrating the database first when the
    /// manager was built with applyMigrations). Repeat calls do nothing.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (ServiceOrchestrator != null)
            return;

        _logger.LogInformation($"[LiveGalleryManager] Initialising (settings: {_migrationSettingsPathProvider.GetSettingsFilePath()})");
        WeakReferenceMessenger.Default.Send(new InitializationProgressMessage("Opening the library database...", InitializationSeverity.Informational, 1, 3));
        DatabaseService = new DatabaseService(new SyreTo_DbContextFactory(LiveGallerySettings), LiveGallerySettings, _logger);
        if (_applyMigrations)
            await DatabaseService.InitialiseDatabaseAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

        WeakReferenceMessenger.Default.Send(new InitializationProgressMessage("Starting the processing services...", InitializationSeverity.Informational, 2, 3));
        ServiceOrchestrator = new Ingestion.ServiceOrchestrator.ServiceOrchestrator(DatabaseService, LiveGallerySettings, _logger, TelemetryService);
        WeakReferenceMessenger.Default.Send(new InitializationProgressMessage("Library ready", InitializationSeverity.Success, 3, 3));
    }
}
