using System;
using System.Threading.Tasks;
using SyreTo.Core.Logging;
using SyreTo.Winui3.Contracts.Services;
using Microsoft.UI.Xaml.Controls;

namespace SyreTo.Winui3.Views;

public sealed partial class PhotoDetailsPage : Page
{
    /// <summary>
    /// Returns without touching the viewer when it isn't available, so callers need no null check
    /// of their own.
    /// </summary>
    private async Task ApplyScrollBarModeAsync()
    {
        if (ImageScrollViewer is null)
        {
            return;
        }

        // Only InvalidOperationException is caught and logged; any other exception reaches the
        // caller.
        try
        {
            var settingsService = App.GetService<IUiSettingsService>();
            _ = await settingsService.GetSettingsAsync();

            // Auto shows each scroll bar only while the content is larger than the viewer in that
            // direction.
            ImageScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            ImageScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        catch (InvalidOperationException ex)
        {
            LiveGalleryLogger.Instance?.LogWarning(
                "[PhotoDetailsPage] ApplyScrollBarModeAsync failed: " + ex.Message,
                nameof(ApplyScrollBarModeAsync));
        }
    }

    /// <summary>
    /// Directions for sliding the viewer content.
    /// </summary>
    private enum ViewerSlideDirection
    {
        None,
        Left,
        Right,
        Up,
        Down,
    }
}

/// <summary>
/// Captures the data of a newly started fit operation.
/// </summary>
/// <param name="OperationId">The operation id captured for this fit request.</param>
/// <param name="ImageWidth">The image pixel width.</param>
/// <param name="ImageHeight">The image pixel height.</param>
/// <param name="WithoutSnap">A value indicating whether snapping should be skipped.</param>
internal readonly record struct FitOperationRequest(long OperationId, int ImageWidth, int ImageHeight, bool WithoutSnap);

/// <summary>
/// Represents a fit operation that has image and viewport data ready.
/// </summary>
/// <param name="OperationId">The operation id that produced this decision.</param>
/// <param name="FitZoom">The calculated fit zoom.</param>
/// <param name="WithoutSnap">A value indicating whether snapping should be skipped.</param>
internal readonly record struct FitOperationDecision(long OperationId, float FitZoom, bool WithoutSnap);

/// <summary>
/// Tracks the current photo fit operation through image readiness, viewport readiness,
/// and stale-operation guards. Environment/device access stays outside this coordinator.
/// </summary>
internal sealed class PhotoFitFlowCoordinator
{
    /// <summary>
    /// Padding and margin are subtracted on both sides of each axis when fitting.
    /// </summary>
    private readonly double _viewerContentPaddingPixels;
    private readonly double _viewerFitSafetyMarginPixels;
    /// <summary>
    /// Only ever incremented, so an id handed out earlier never matches again once a newer
    /// operation starts.
    /// </summary>
    private long _currentOperationId;
    private bool _isImageReady;
    private bool _isViewportReady;
    private int _imageWidth;
    private int _imageHeight;
    private double _viewportWidth;
    private double _viewportHeight;
    private bool _withoutSnap;

    /// <summary>
    /// Initializes a new instance of the <see cref="PhotoFitFlowCoordinator"/> class.
    /// </summary>
    /// <param name="viewerContentPaddingPixels">The viewer content padding in device-independent pixels.</param>
    /// <param name="viewerFitSafetyMarginPixels">The viewer fit safety margin in device-independent pixels.</param>
    public PhotoFitFlowCoordinator(double viewerContentPaddingPixels, double viewerFitSafetyMarginPixels)
    {
        _viewerContentPaddingPixels = viewerContentPaddingPixels;
        _viewerFitSafetyMarginPixels = viewerFitSafetyMarginPixels;
    }

    /// <summary>
    /// Starts a new operation and resets readiness for image and viewport data.
    /// </summary>
    /// <param name="imageWidth">The image pixel width.</param>
    /// <param name="imageHeight">The image pixel height.</param>
    /// <param name="withoutSnap">A value indicating whether snapping should be skipped.</param>
    /// <returns>The operation request token.</returns>
    public FitOperationRequest StartNewOperation(int imageWidth, int imageHeight, bool withoutSnap)
    {
        // Bumping the id turns every callback still holding an older id into a no-op.
        _currentOperationId++;
        // Sizes known up front make the image ready at once; zero or negative sizes wait for
        // TrySetImageReady.
        _isImageReady = imageWidth > 0 && imageHeight > 0;
        // The viewport is always reset, so a decision needs a viewport size reported for this
        // operation.
        _isViewportReady = false;
        _imageWidth = imageWidth;
        _imageHeight = imageHeight;
        _viewportWidth = 0;
        _viewportHeight = 0;
        _withoutSnap = withoutSnap;

        return new FitOperationRequest(_currentOperationId, _imageWidth, _imageHeight, _withoutSnap);
    }

    /// <summary>
    /// Marks image dimensions ready and returns a fit decision when viewport data is already ready.
    /// </summary>
    /// <param name="operationId">The operation id to confirm.</param>
    /// <param name="imageWidth">The image pixel width.</param>
    /// <param name="imageHeight">The image pixel height.</param>
    /// <param name="withoutSnap">A value indicating whether snapping should be skipped.</param>
    /// <param name="decision">The resulting fit decision when ready.</param>
    /// <returns>True when a fit decision is ready; otherwise false.</returns>
    public bool TrySetImageReady(long operationId, int imageWidth, int imageHeight, bool withoutSnap, out FitOperationDecision decision)
    {
        decision = default;

        // Stale callbacks return false without changing any state of the current operation.
        if (!IsCurrentOperation(operationId))
        {
            return false;
        }

        _imageWidth = imageWidth;
        _imageHeight = imageHeight;
        // OR keeps a skip-snap request from the start or from any later confirm for the rest of
        // the operation.
        _withoutSnap |= withoutSnap;
        _isImageReady = imageWidth > 0 && imageHeight > 0;

        // Whichever of image or viewport arrives second produces the decision, in either order.
        return TryCreateDecision(out decision);
    }

    /// <summary>
    /// Marks viewport dimensions ready and returns a fit decision when image data is already ready.
    /// </summary>
    /// <param name="operationId">The operation id to confirm.</param>
    /// <param name="viewportWidth">The viewport width in device-independent pixels.</param>
    /// <param name="viewportHeight">The viewport height in device-independent pixels.</param>
    /// <param name="decision">The resulting fit decision when ready.</param>
    /// <returns>True when a fit decision is ready; otherwise false.</returns>
    public bool TrySetViewportReady(long operationId, double viewportWidth, double viewportHeight, out FitOperationDecision decision)
    {
        decision = default;

        if (!IsCurrentOperation(operationId))
        {
            return false;
        }

        _viewportWidth = viewportWidth;
        _viewportHeight = viewportHeight;
        // A zero size leaves the viewport not ready, so no fit is calculated from it.
        _isViewportReady = viewportWidth > 0 && viewportHeight > 0;

        return TryCreateDecision(out decision);
    }

    /// <summary>
    /// Determines whether an operation id is still current.
    /// </summary>
    /// <param name="operationId">The operation id to check.</param>
    /// <returns>True when the operation id is current; otherwise false.</returns>
    public bool IsCurrentOperation(long operationId) => operationId == _currentOperationId;

    /// <summary>
    /// Calculates the fit zoom from image dimensions and viewport dimensions.
    /// </summary>
    /// <param name="imageWidth">The image pixel width.</param>
    /// <param name="imageHeight">The image pixel height.</param>
    /// <param name="viewportWidth">The viewport width in device-independent pixels.</param>
    /// <param name="viewportHeight">The viewport height in device-independent pixels.</param>
    /// <returns>The calculated fit zoom, or 0 when dimensions are invalid.</returns>
    public float CalculateFitZoom(int imageWidth, int imageHeight, double viewportWidth, double viewportHeight)
    {
        // Zero means no valid fit; TryCreateDecision treats it as not ready.
        if (imageWidth <= 0 || imageHeight <= 0 || viewportWidth <= 0 || viewportHeight <= 0)
        {
            return 0;
        }

        // Padding 8 and margin 4 give 8*2 + 4*2 = 24. A 1024x768 viewport with a 4000x3000 image
        // gives 1000/4000 = 0.25 and 744/3000 = 0.248, so 0.248.
        var contentPadding = _viewerContentPaddingPixels * 2 + _viewerFitSafetyMarginPixels * 2;
        var contentVerticalPadding = _viewerContentPaddingPixels * 2 + _viewerFitSafetyMarginPixels * 2;
        // At least 1, so a viewport smaller than the padding still gives a positive zoom.
        var usableWidth = Math.Max(1, viewportWidth - contentPadding);
        var usableHeight = Math.Max(1, viewportHeight - contentVerticalPadding);
        var fitByWidth = usableWidth / imageWidth;
        var fitByHeight = usableHeight / imageHeight;

        // The smaller ratio fits both axes; at the 0.1 floor a very large image may still overflow
        // the viewer.
        return Math.Max((float)Math.Min(fitByWidth, fitByHeight), 0.1f);
    }

    private bool TryCreateDecision(out FitOperationDecision decision)
    {
        decision = default;

        if (!_isImageReady || !_isViewportReady)
        {
            return false;
        }

        var fitZoom = CalculateFitZoom(_imageWidth, _imageHeight, _viewportWidth, _viewportHeight);
        if (fitZoom <= 0)
        {
            return false;
        }

        // Carries the current id so the consumer can check IsCurrentOperation again before
        // applying it.
        decision = new FitOperationDecision(_currentOperationId, fitZoom, _withoutSnap);
        return true;
    }
}
