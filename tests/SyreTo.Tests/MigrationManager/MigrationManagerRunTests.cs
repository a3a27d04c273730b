/*
 * Runs the migration manager in process through its assembly's entry point, then reads the SQLite
 * database directly to check the migration history and any backup file. Each test uses its own
 * temporary root, whose gallery/Data folder receives the database.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using SyreTo.DatabaseMigrationManager;
using Xunit;

namespace SyreTo.Tests.MigrationManager;

/// <summary>Runs the migration manager's own entry point, as `SyreTo.DatabaseMigrationManager settings.json` does.</summary>
[Collection("LiveGalleryLogger")]
public sealed class MigrationManagerRunTests : IDisposable
{
    /// <summary>
    /// Sorting history by MigrationId puts this id last, so the tests use it both as the newest
    /// migration and as the one to remove.
    /// </summary>
    private const string LastMigration = "20260101000003_AddGroupedGalleryIndexes";
    private readonly string root = Path.Combine(Path.GetTempPath(), "syreto-mm-" + Guid.NewGuid().ToString("N"));

    public MigrationManagerRunTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        // Pooled connections keep the database file open; clearing them lets the folder be
        // deleted, and an IOException that remains is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    private static int Run(params string[] args)
    {
        MethodInfo entry = typeof(MigrationExitCode).Assembly.EntryPoint!;
        // The argument array is wrapped in an outer array so it reaches Main as its one parameter
        // instead of being spread over several.
        return (int)entry.Invoke(null, [args])!;
    }

    private string WriteSettings(string json)
    {
        string path = Path.Combine(root, "settings.json");
        File.WriteAllText(path, json);
        return path;
    }

    private string WriteSettingsWithRoot() =>
        WriteSettings($$"""{ "Directory_LiveGalleryRoot": {{System.Text.Json.JsonSerializer.Serialize(Path.Combine(root, "gallery"))}} }""");

    private string DatabasePath => Path.Combine(root, "gallery", "Data", "SyreTo.db");

    private List<string> AppliedMigrations()
    {
        // Pooling is off so the file is released as soon as this connection is disposed.
        using var connection = new SqliteConnection($"Data Source={DatabasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory ORDER BY MigrationId";
        using var reader = command.ExecuteReader();
        var ids = new List<string>();
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids;
    }

    [Fact]
    public void NoArgument_PrintsUsage_AndExitsWithArgsMissing()
    {
        TextWriter original = Console.Out;
        var output = new StringWriter();
        // Console output is captured to check for the usage text, and restored even when Run
        // throws.
        Console.SetOut(output);
        int exitCode;
        try { exitCode = Run(); }
        finally { Console.SetOut(original); }

        Assert.Equal((int)MigrationExitCode.ArgsMissingOrInvalid, exitCode);
        Assert.NotEqual(0, exitCode);
        Assert.Contains("Usage:", output.ToString());
    }

    [Fact]
    public void DataFolderWithoutDatabase_CreatesDatabaseWithAllMigrations_AndExitsSuccess()
    {
        int exitCode = Run(WriteSettingsWithRoot());

        Assert.Equal((int)MigrationExitCode.Success, exitCode);
        Assert.Equal(4, AppliedMigrations().Count);
        Assert.Equal(LastMigration, AppliedMigrations()[^1]);
        // A database created from nothing is not backed up.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(DatabasePath)!, "*_backup_*"));
    }

    [Fact]
    public void DatabaseMissingAMigration_IsBackedUpBesideItself_ThenMigrated()
    {
        string settings = WriteSettingsWithRoot();
        Assert.Equal(0, Run(settings));
        using (var connection = new SqliteConnection($"Data Source={DatabasePath};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Removing the newest history row makes the database look one migration behind without
            // touching its tables.
            command.CommandText = "DELETE FROM __EFMigrationsHistory WHERE MigrationId = $id";
            command.Parameters.AddWithValue("$id", LastMigration);
            command.ExecuteNonQuery();
        }
        long sizeBefore = new FileInfo(DatabasePath).Length;

        int exitCode = Run(settings);

        Assert.Equal((int)MigrationExitCode.Success, exitCode);
        string backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(DatabasePath)!, "SyreTo_backup_*.db"));
        // The backup matching the pre-run size shows it was copied before migrating.
        Assert.Equal(sizeBefore, new FileInfo(backup).Length);
        Assert.Contains(LastMigration, AppliedMigrations());
    }

    [Fact]
    public void UnreadableSettingsFile_ExitsWithSettingsLoadFailed()
    {
        Assert.Equal((int)MigrationExitCode.SettingsLoadFailed, Run(WriteSettings("{ not json")));
    }
}
