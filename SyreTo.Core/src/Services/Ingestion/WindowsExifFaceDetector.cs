/*
 * Scores whether an image contains at least one face using the Windows FaceDetector. It returns 1
 * when any face is found, 0 when none is found, and null when detection cannot run. On supported
 * devices the constructor starts creating the detector in the background. GetOrCreateDetectorAsync
 * adopts that result, or creates a detector on demand under a semaphore if the background creation
 * yielded nothing. Each call decodes the file's embedded thumbnail as Gray8 when possible, and
 * otherwise scales the full image to 320x240 grayscale. It then ensures the bitmap is in a pixel
 * format the detector takes and disposes every bitmap it created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using Windows.Storage;

namespace SyreTo.Core.Services.Ingestion;

[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsExifFaceDetector : IExifFaceDetector, IDisposable
{
    /// <summary>
    /// Target size for the fallback decode. Both ScaledWidth and ScaledHeight are set, so the image
    /// is stretched to exactly 320x240 whatever its aspect ratio.
    /// </summary>
    private const uint FallbackWidth = 320;
    private const uint FallbackHeight = 240;

    private readonly ILiveGalleryLogger logger;
    /// <summary>
    /// Cached detector, set from the pre-warm result or from on-demand creation and reused by every
    /// later call.
    /// </summary>
    private FaceDetector? faceDetector;
    private readonly SemaphoreSlim detectorInitLock = new(1, 1);
    /// <summary>
    /// Background creation started by the constructor. It stays null on unsupported devices and is
    /// set to null once a usable result has been taken or an exception from awaiting it has been
    /// handled.
    /// </summary>
    private Task<FaceDetector?>? preWarmTask;
    private bool isDisposed;

    public WindowsExifFaceDetector(ILiveGalleryLogger logger)
    {
        this.logger = logger;

        // With no pre-warm and GetOrCreateDetectorAsync returning null, every detection on such a
        // device yields null.
        if (!FaceDetector.IsSupported)
        {
            this.logger.LogWarning("[WindowsExifFaceDetector] FaceDetector is not supported on this device. Detection will be skipped.");
            return;
        }

        // Creation errors are caught inside the task and turned into a null result. Awaiting it
        // later therefore normally does not throw, and a null result sends callers to on-demand
        // creation.
        preWarmTask = Task.Run(async () =>
        {
            try
            {
                logger.LogInformation("[WindowsExifFaceDetector] Pre-warming FaceDetector...");
                var sw = Stopwatch.StartNew();
                var f = await FaceDetector.CreateAsync().AsTask().ConfigureAwait(false);
                sw.Stop();
                logger.LogInformation($"[WindowsExifFaceDetector] FaceDetector pre-warmed in {sw.ElapsedMilliseconds}ms");
                return f;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[WindowsExifFaceDetector] Pre-warming failed");
                return null;
            }
        });
    }

    private async Task<FaceDetector?> GetOrCreateDetectorAsync(CancellationToken cancellationToken)
    {
        if (!FaceDetector.IsSupported)
            return null;

        if (faceDetector is not null)
            return faceDetector;

        // Awaiting the pre-warm outside the lock lets concurrent first callers all share the same
        // background creation instead of each creating one.
        if (preWarmTask is not null)
        {
            try
            {
                var prewarmed = await preWarmTask.ConfigureAwait(false);
                if (prewarmed is not null)
                {
                    faceDetector = prewarmed;
                    preWarmTask = null;
                    return faceDetector;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning("[WindowsExifFaceDetector] Pre-warm task failed/cancelled: " + ex.Message + ". Falling back to on-demand init.");
                preWarmTask = null;
            }
        }

        // Another caller may have created the detector while this one waited, so the field is
        // checked again inside the lock before a new instance is created.
        await detectorInitLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (faceDetector is not null)
                return faceDetector;

            logger.LogInformation("[WindowsExifFaceDetector] initializing FaceDetector (on-demand)...");
            var sw = Stopwatch.StartNew();
            faceDetector = await FaceDetector.CreateAsync().AsTask(cancellationToken).ConfigureAwait(false);
            sw.Stop();
            logger.LogInformation($"[WindowsExifFaceDetector] FaceDetector initialized in {sw.ElapsedMilliseconds}ms");
            return faceDetector;
        }
        finally
        {
            detectorInitLock.Release();
        }
    }

    /// <summary>
    /// Disposes only the initialization semaphore; the isDisposed flag makes repeated calls do
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed)
            return;

        detectorInitLock.Dispose();
        isDisposed = true;
    }

    /// <summary>
    /// A blank or nonexistent path returns null before any detector work starts.
    /// </summary>
    public async Task<float?> DetectFacesAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            return null;

        try
        {
            var detector = await GetOrCreateDetectorAsync(cancellationToken).ConfigureAwait(false);
            if (detector is null)
                return null;

            var fileStream = await (await StorageFile.GetFileFromPathAsync(imagePath).AsTask(cancellationToken).ConfigureAwait(false))
                .OpenAsync(FileAccessMode.Read).AsTask(cancellationToken).ConfigureAwait(false);
            using (fileStream)
            {
                var decoder = await BitmapDecoder.CreateAsync(fileStream).AsTask(cancellationToken).ConfigureAwait(false);

                SoftwareBitmap? bitmap = null;
                try
                {
                    // The full-image fallback runs only when the thumbnail path gives null,
                    // meaning no thumbnail, an empty one, or a failed decode.
                    bitmap = await TryDecodeThumbnailAsync(decoder, cancellationToken).ConfigureAwait(false)
                             ?? await DecodeFallbackAsync(decoder, cancellationToken).ConfigureAwait(false);

                    if (bitmap is null)
                        return null;

                    // Convert may hand back the same instance. The original is disposed only when
                    // it was replaced, so the finally block disposes exactly the bitmap still
                    // held.
                    var converted = ConvertToSupportedFormat(bitmap);
                    if (!ReferenceEquals(converted, bitmap))
                    {
                        bitmap.Dispose();
                        bitmap = converted;
                    }

                    var faces = await detector.DetectFacesAsync(bitmap).AsTask(cancellationToken).ConfigureAwait(false);
                    // The face count is collapsed to a binary score: three faces give 1, none give
                    // 0.
                    var confidence = faces.Count > 0 ? 1f : 0f;
                    logger.LogDebug($"[WindowsExifFaceDetector] {Path.GetFileName(imagePath)}: {faces.Count} face(s), confidence={confidence}");
                    return confidence;
                }
                finally
                {
                    bitmap?.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it instead of a null result; every other
            // failure is logged and mapped to null.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning($"[WindowsExifFaceDetector] Detection failed for '{Path.GetFileName(imagePath)}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Decodes the embedded thumbnail as its own image, directly in Gray8 at whatever size the file
    /// stores. Any failure returns null so the caller can use the fallback.
    /// </summary>
    private static async Task<SoftwareBitmap?> TryDecodeThumbnailAsync(BitmapDecoder decoder, CancellationToken cancellationToken)
    {
        try
        {
            var thumbnail = await decoder.GetThumbnailAsync().AsTask(cancellationToken).ConfigureAwait(false);
            if (thumbnail is null || thumbnail.Size == 0)
                return null;

            var thumbDecoder = await BitmapDecoder.CreateAsync(thumbnail).AsTask(cancellationToken).ConfigureAwait(false);
            return await thumbDecoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Gray8, BitmapAlphaMode.Ignore).AsTask(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the decoder for pixels already scaled to 320x240 in Gray8, one byte per pixel or 76,800
    /// bytes. EXIF orientation and color management are ignored. The buffer is copied into a new
    /// bitmap of the same size, and any failure returns null.
    /// </summary>
    private static async Task<SoftwareBitmap?> DecodeFallbackAsync(BitmapDecoder decoder, CancellationToken cancellationToken)
    {
        SoftwareBitmap? bitmap = null;

        try
        {
            var transform = new BitmapTransform
            {
                ScaledWidth = FallbackWidth,
                ScaledHeight = FallbackHeight,
                InterpolationMode = BitmapInterpolationMode.Fant
            };

            var pixelData = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Gray8,
                BitmapAlphaMode.Ignore,
                transform,
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage).AsTask(cancellationToken).ConfigureAwait(false);
            var pixels = pixelData.DetachPixelData();

            bitmap = new SoftwareBitmap(BitmapPixelFormat.Gray8, (int)FallbackWidth, (int)FallbackHeight);
            bitmap.CopyFromBuffer(pixels.AsBuffer());
            return bitmap;
        }
        catch
        {
            bitmap?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Gray8 and Nv12 pass through unchanged and other formats are converted to Gray8. Both decode
    /// paths request Gray8, so the input normally comes back as is.
    /// </summary>
    private static SoftwareBitmap ConvertToSupportedFormat(SoftwareBitmap bitmap)
    {
        if (bitmap.BitmapPixelFormat == BitmapPixelFormat.Gray8 || bitmap.BitmapPixelFormat == BitmapPixelFormat.Nv12)
            return bitmap;

        return SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Gray8);
    }
}
