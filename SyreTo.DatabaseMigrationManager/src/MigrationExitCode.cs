namespace SyreTo.DatabaseMigrationManager;

/// <summary>Process exit codes of the migration manager; 0 is success, every failure has its own code.</summary>
public enum MigrationExitCode
{
    Success = 0,
    ArgsMissingOrInvalid = 1,
    SettingsLoadFailed = 2,
    DatabaseMissing = 3,
    BackupValidationFailed = 4,
    MigrationApplyFailed = 5,
    UnhandledException = 6,
}
