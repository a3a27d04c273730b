/*
 * These tests run LicenseService with XDG_DATA_HOME pointed at a fresh temp folder, so the licence
 * path resolves inside it. The first test reads the default free licence, then writes a Pro
 * licence as JSON and reads it back. The second writes unparseable text and feeds the resulting
 * licence's formats into a media-folder summary stream. The environment variable affects the whole
 * process; the constructor sets it and Dispose restores the saved value.
 */
using System.Text.Json;
using SyreTo.Core.Helpers;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services;
using SyreTo.Core.Services.Ingestion;
using Xunit;

namespace SyreTo.Tests.Search;

/// <summary>
/// The licence: the free licence by default, a license.lic beside the settings file when present,
/// and the licence's formats limiting what a media-folder scan counts.
/// The settings folder is pointed at a temporary folder through XDG_DATA_HOME.
/// </summary>
[Collection("LiveGalleryLogger")]
public sealed class LicenseTests : IDisposable
{
    private readonly string dataHome = Path.Combine(Path.GetTempPath(), "syreto-lic-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the original value
    /// before it is overridden.
    /// </summary>
    private readonly string? savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public LicenseTests()
    {
        // The folder must exist, or the runtime ignores XDG_DATA_HOME.
        Directory.CreateDirectory(dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        LiveGalleryLogger.Initialize(new LiveGalleryLoggerConfiguration { LogDirectory = Path.Combine(dataHome, "Logs"), SessionTimestamp = "test" });
    }

    public void Dispose()
    {
        // Setting the variable to null removes it, which restores the state when none was set
        // before.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
        try { Directory.Delete(dataHome, recursive: true); } catch (IOException) { }
    }

    private static void WriteLicence(string json)
    {
        // The SyreTo folder does not exist yet in a fresh data home, so it is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(LicenseService.GetLicenseFilePath())!);
        File.WriteAllText(LicenseService.GetLicenseFilePath(), json);
    }

    [Fact]
    public async Task FreeLicenceByDefault_ThenTheLicenceFileBesideTheSettingsIsRead()
    {
        // This path proves the overridden XDG_DATA_HOME took effect.
        Assert.Equal(Path.Combine(dataHome, "SyreTo", "license.lic"), LicenseService.GetLicenseFilePath());

        // With no licence file present, the call goes through ILicenseService and returns the free
        // defaults.
        LicenseInfo free = await ((ILicenseService)new LicenseService()).LoadLicenceAsync();
        Assert.Equal(("Free", 5000, false), (free.LicenseType, free.ImageLimit, free.IsExpired));
        Assert.Equal(ImageFormatHelper.SupportedImageExtensions_FreeOnly, free.SupportedFormats);

        // The expiry date lies in the past, so IsExpired comes back true for the Pro licence.
        WriteLicence(JsonSerializer.Serialize(new LicenseInfo
        {
            LicenseType = "Pro", Expiry = new DateTime(2000, 1, 1), ImageLimit = 100_000, SupportedFormats = [".jpg", ".tif"]
        }));
        // A new instance reads the file, so nothing cached from the free load can affect the
        // result.
        LicenseInfo pro = await new LicenseService().GetLicenseAsync();
        Assert.Equal(("Pro", 100_000, true), (pro.LicenseType, pro.ImageLimit, pro.IsExpired));
    }

    [Fact]
    public async Task UnreadableLicenceFile_GivesTheFreeLicence_WhoseFormatsLimitAFolderScan()
    {
        // This text is not valid JSON, and the service falls back to the free licence.
        WriteLicence("not a licence");
        LicenseInfo licence = await new LicenseService().GetLicenseAsync();
        Assert.Equal("Free", licence.LicenseType);

        string folder = Path.Combine(dataHome, "photos");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "a.jpg"), [1]);
        File.WriteAllBytes(Path.Combine(folder, "b.tif"), [1]);
        var formats = FileSystemService.GetSupportedImageFormatsHashset(licence.SupportedFormats);

        SourceFolderSummary? last = null;
        // The test keeps only the last summary from the stream and asserts on it.
        await foreach (var summary in FileSystemService.StreamSourceFolderSummaryAsync(folder, formats, LiveGalleryLogger.Instance!))
            last = summary;

        // Only a.jpg counts, because b.tif is outside the free formats. TrimStart makes the key
        // check pass whether the keys carry the dot or not.
        Assert.Equal(1, last!.DiscoverableImageFiles);
        Assert.Equal(["jpg"], last.ImagesByExtension.Keys.Select(k => k.TrimStart('.')));
    }
}
