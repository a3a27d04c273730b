/*
 * Loads settings.json files written into a fresh temporary folder, deleted afterwards, and checks
 * the parsed values and the null result for a missing or malformed file.
 */
using SyreTo.Core.Configuration;
using SyreTo.Core.Services;
using Xunit;

namespace SyreTo.Tests.Core.Data;

public sealed class SettingsTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "syreto-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task SettingsFile_Loads_WithFoldersDerivedFromTheRoot()
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "settings.json");
        // Only the root folder is given; the Data folder is expected to be derived from it as
        // root/Data.
        File.WriteAllText(path, "{ \"Directory_LiveGalleryRoot\": \"/srv/gallery\", \"ThumbnailMaxSize\": 512, \"BackgroundProcessingPriority\": \"High\" }");

        LiveGallerySettings? loaded = await LiveGallerySettingsService.LoadSettingsFromDiskAsync(path, callerContext: "test");

        Assert.NotNull(loaded);
        Assert.Equal(512, loaded.ThumbnailMaxSize);
        Assert.Equal(Path.Combine("/srv/gallery", "Data"), loaded.Directory_Data);
    }

    [Fact]
    public async Task MissingOrInvalidSettingsFile_LoadsAsNull()
    {
        Directory.CreateDirectory(folder);
        string invalid = Path.Combine(folder, "broken.json");
        File.WriteAllText(invalid, "{ \"Directory_LiveGalleryRoot\": ");

        // Both a missing path and truncated JSON are expected to give null instead of throwing.
        Assert.Null(await LiveGallerySettingsService.LoadSettingsFromDiskAsync(Path.Combine(folder, "none.json")));
        Assert.Null(await LiveGallerySettingsService.LoadSettingsFromDiskAsync(invalid));
    }
}
