/*
 * Tests the photo view on a fresh four-photo TestLibrary. It finds neighbours of an image in the
 * gallery's order, narrows them through AdjacentImageBuffer, and reads the detail panel through
 * PhotoDetailPresenter.
 */
using SyreTo.Core.Models;
using SyreTo.Tests.Search;
using SyreTo.Winui3.Services;
using SyreTo.Winui3.ViewModels;
using Xunit;

namespace SyreTo.Tests.Ui;

/// <summary>The photo view: neighbours in the gallery's order, the filmstrip buffer, the detail panel.</summary>
[Collection("LiveGalleryLogger")]
public sealed class PhotoViewTests : IAsyncLifetime
{
    private TestLibrary library = null!;

    public async Task InitializeAsync()
    {
        library = await TestLibrary.CreateAsync(
            new Photo("a.jpg", "2024:03:05 10:00:00", "Canon EOS R5"),
            new Photo("b.jpg", "2024:03:20 09:00:00"),
            new Photo("c.jpg", "2023:12:24 18:00:00"),
            new Photo("d.jpg", null));
    }

    public async Task DisposeAsync() => await library.DisposeAsync();

    private string Name(ImageModel image) => library.Ids.Single(id => id.Value == image.Id).Key;

    [Fact]
    public async Task Neighbours_FollowTheGalleryOrder_AndTheBufferServesANarrowerWindow()
    {
        // This is the gallery's filter, so the order is b, a, c, d, newest month first and undated
        // last.
        var filter = new SearchFilter { GroupBy = GroupingMode.Day, ThumbnailsOnly = true };

        // a.jpg is second, so one image before gives b and two after give c and d. That window
        // reaches both ends of the list, so IsAtStart and IsAtEnd are both true.
        var result = await library.Search.GetAdjacentImagesAsync(library.Ids["a.jpg"], filter, 1, 2);
        Assert.Equal(["b.jpg"], result.Before.Select(Name));
        Assert.Equal(["c.jpg", "d.jpg"], result.After.Select(Name));
        Assert.True(result.IsAtStart);
        Assert.True(result.IsAtEnd);

        var buffer = new AdjacentImageBuffer();
        buffer.Replace(result, new ImageModel { Id = library.Ids["a.jpg"] });
        // The buffer holds b, a, c and d, and a radius of 1 keeps one neighbour on each side of a.
        var narrower = buffer.TrySlice(library.Ids["a.jpg"], 1)!;
        Assert.Equal(["b.jpg"], narrower.Before.Select(Name));
        Assert.Equal(["c.jpg"], narrower.After.Select(Name));
        // One step either way keeps the image just viewed as the nearest neighbour.
        Assert.Equal(["a.jpg"], buffer.TrySlice(library.Ids["c.jpg"], 1)!.Before.Select(Name));
        // Centred on b, the next image in the buffer is a.
        Assert.Equal(["a.jpg"], buffer.TrySlice(library.Ids["b.jpg"], 1)!.After.Select(Name));

        // No image carries tag 999, and the test expects the shared Empty instance itself, not an
        // equal copy.
        var outside = await library.Search.GetAdjacentImagesAsync(library.Ids["a.jpg"], new SearchFilter { TagIds = [999] }, 1, 1);
        Assert.Same(AdjacentImagesResult.Empty, outside);
    }

    [Fact]
    public async Task DetailPanel_ShowsCameraResolutionDateAndGroups()
    {
        var model = await library.Search.GetDetailAsync(library.Ids["a.jpg"], library.Settings);

        var presenter = new PhotoDetailPresenter(model!);

        Assert.Equal("Canon EOS R5", presenter.CameraModel);
        Assert.Equal("4000 × 3000", presenter.Resolution);
        // The date taken is shown in the same colon-separated form in which the photo was created.
        Assert.Equal("2024:03:05 10:00:00", presenter.DateTaken);
        Assert.False(presenter.HasGpsCoordinates);
        // The Camera group holds only the Model entry.
        Assert.Equal(["Model"], presenter.MetadataGrouped["Camera"].Select(m => m.Key));
    }
}
