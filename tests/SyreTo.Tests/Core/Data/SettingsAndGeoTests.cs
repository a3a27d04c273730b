using SyreTo.Core;
using SyreTo.Core.Configuration;
using SyreTo.Core.Services;
using Xunit;

namespace SyreTo.Tests.Core.Data;

public sealed class SettingsAndGeoTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "syreto-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task SavedSettings_LoadBack_WithFoldersDerivedFromTheRoot()
    {
        string path = Path.Combine(folder, "settings.json");
        await new LiveGallerySettingsService(path).SaveSettingsAsync(new LiveGallerySettings { Directory_LiveGalleryRoot = "/srv/gallery", ThumbnailMaxSize = 512 });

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

        Assert.Null(await LiveGallerySettingsService.LoadSettingsFromDiskAsync(Path.Combine(folder, "none.json")));
        Assert.Null(await LiveGallerySettingsService.LoadSettingsFromDiskAsync(invalid));
    }

    [Theory]
    [InlineData("33° 52' 4.80\" S", -33.868)]
    [InlineData("-12.5", -12.5)]
    public void GpsText_ParsesToDecimalDegrees(string text, double expected)
    {
        Assert.Equal(expected, GeoUtil.ParseCoordinateString(text)!.Value, 3);
    }

    [Fact]
    public void UnparsableGpsText_GivesNull()
    {
        Assert.Null(GeoUtil.ParseCoordinateString("north-ish"));
    }
}
