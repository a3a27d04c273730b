/*
 * Resizes or decodes one image file, trying libvips through NetVips first and falling back to
 * ImageMagick, and reports the outcome as an ImageResizeResult with original size, decoded size
 * and library name. Three public entry points write a file, produce JPEG bytes or produce raw
 * RGB24 bytes, and each routes by the input's extension through ImageFormatHelper before calling a
 * matching private helper per library. Every helper catches all exceptions, logs a warning and
 * returns a failed result whose out array is empty rather than null. The only instance state is
 * the logger, which all helpers share.
 */
using ImageMagick;
using SyreTo.Core.Logging;
using NetVips;
using System;
using System.IO;
using Image = NetVips.Image;

namespace SyreTo.Core.Helpers;

/// <summary>
/// High-throughput resize/transcode entry point used by thumbnail and gallery preview pipelines.
/// </summary>
public sealed class ImageResizer
{
    /// <summary>
    /// Passed to WriteToBuffer as a format suffix, which makes libvips pick its JPEG saver.
    /// </summary>
    private const string JpegExtension = ".jpg";

    private readonly ILiveGalleryLogger _logger;

    /// <summary>
    /// Creates an <see cref="ImageResizer"/> bound to the host's logging abstraction.
    /// </summary>
    /// <param name="logger">Logger for diagnostic and failure output.</param>
    /// <exception cref="ArgumentNullException"><paramref name="logger"/> is <see langword="null"/>.</exception>
    public ImageResizer(ILiveGalleryLogger logger)
    {
        // Checked here so the helpers can log inside their catch blocks without a null check.
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>
    /// Attempts to resize the input image so its longest edge does not exceed <paramref name="maxDimension"/>,
    /// writing the result to <paramref name="outputPath"/> with automatic format detection.
    /// </summary>
    /// <param name="inputPath">Source image path.</param>
    /// <param name="outputPath">Destination image path.</param>
    /// <param name="maxDimension">Maximum output edge length in pixels.</param>
    /// <returns>Resize outcome metadata.</returns>
    public ImageResizeResult TryResizeToFile(string inputPath, string outputPath, int maxDimension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        // The extension keeps its leading dot, for example ".png", and is the only thing used to
        // choose a library; file contents are not inspected.
        string extension = Path.GetExtension(inputPath);

        if (ImageFormatHelper.IsSupportedImageFormat_VIPS(extension))
        {
            ImageResizeResult vipsResult = TryResizeToFileWithVips(inputPath, outputPath, maxDimension);

            // A failed libvips attempt falls through to ImageMagick only if the extension is also
            // on ImageMagick's list; otherwise the libvips exception is dropped and the generic
            // failure below is returned.
            if (vipsResult.Success)
            {
                return vipsResult;
            }
        }

        if (ImageFormatHelper.IsSupportedImageFormat_ImageMagick(extension))
        {
            // The ImageMagick helpers take unsigned sizes, so the limit is cast here.
            return TryResizeToFileWithMagick(inputPath, outputPath, (uint)maxDimension);
        }

        // Reached when neither list accepts the extension, or libvips failed and ImageMagick does
        // not support it; no Exception is attached.
        return new ImageResizeResult { Success = false };
    }

    /// <summary>
    /// Same as <see cref="TryResizeToFile"/> but uses ImageMagick only (skips libvips). Useful to isolate a per-file native crash.
    /// </summary>
    public ImageResizeResult TryResizeToFile_MagickOnly(string inputPath, string outputPath, int maxDimension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // No extension check is made, so any file goes straight to ImageMagick and a decode error
        // comes back as a failed result.
        return TryResizeToFileWithMagick(inputPath, outputPath, (uint)maxDimension);
    }

    /// <summary>
    /// Decodes and resizes the image into JPEG bytes suitable for WriteableBitmap assignment on the UI thread.
    /// </summary>
    /// <param name="inputPath">Source image path.</param>
    /// <param name="maxDimension">Maximum output edge length in pixels.</param>
    /// <param name="jpegBytes">JPEG-encoded output on success; otherwise empty.</param>
    /// <returns>Resize outcome metadata.</returns>
    public ImageResizeResult TryDecodeToJpegBytes(string inputPath, int maxDimension, out byte[] jpegBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);

        string extension = Path.GetExtension(inputPath);

        if (ImageFormatHelper.IsSupportedImageFormat_VIPS(extension))
        {
            ImageResizeResult vipsResult = TryDecodeToJpegBytesWithVips(inputPath, maxDimension, out jpegBytes);

            if (vipsResult.Success)
            {
                return vipsResult;
            }
        }

        if (ImageFormatHelper.IsSupportedImageFormat_ImageMagick(extension))
        {
            return TryDecodeToJpegBytesWithMagick(inputPath, (uint)maxDimension, out jpegBytes);
        }

        // The out parameter must be set on every path; an empty array keeps callers free of null
        // checks.
        jpegBytes = [];
        return new ImageResizeResult { Success = false };
    }

    /// <summary>
    /// Decodes the image into tightly-packed RGB24 bytes sized for a full-viewport <c>WriteableBitmap</c>,
    /// preserving aspect ratio via thumbnail reduction.
    /// </summary>
    /// <param name="inputPath">Source image path.</param>
    /// <param name="targetWidth">Target bitmap width.</param>
    /// <param name="targetHeight">Target bitmap height.</param>
    /// <param name="rgb24Bytes">RGB24-encoded output on success; otherwise empty.</param>
    /// <returns>Resize outcome metadata.</returns>
    public ImageResizeResult TryDecodeToRgbBytes(string inputPath, int targetWidth, int targetHeight, out byte[] rgb24Bytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);

        string extension = Path.GetExtension(inputPath);

        if (ImageFormatHelper.IsSupportedImageFormat_VIPS(extension))
        {
            ImageResizeResult vipsResult = TryDecodeToRgbBytesWithVips(inputPath, targetWidth, targetHeight, out rgb24Bytes);

            if (vipsResult.Success)
            {
                return vipsResult;
            }
        }

        if (ImageFormatHelper.IsSupportedImageFormat_ImageMagick(extension))
        {
            return TryDecodeToRgbBytesWithMagick(inputPath, targetWidth, targetHeight, out rgb24Bytes);
        }

        rgb24Bytes = [];
        return new ImageResizeResult { Success = false };
    }

    private ImageResizeResult TryResizeToFileWithVips(string inputPath, string outputPath, int maxDimension)
    {
        // Logged before any native call, so a crash inside libvips still leaves the path of the
        // file that caused it in the log.
        _logger.LogDebug($"[ImageResizer] NetVips start: {inputPath}");

        try
        {
            using Image image = Image.Thumbnail(inputPath, maxDimension);
            // The thumbnail is already scaled; the original's size comes from the file's header.
            using Image original = Image.NewFromFile(inputPath);

            int origWidth = original.Width;
            int origHeight = original.Height;

            // libvips picks the saver from outputPath's suffix, so the written format follows the
            // output name, not the input format.
            image.WriteToFile(outputPath);

            return new ImageResizeResult
            {
                Success = true,
                OriginalWidth = origWidth,
                OriginalHeight = origHeight,
                DecodedWidth = image.Width,
                DecodedHeight = image.Height,
                LibraryUsed = "NetVips"
            };
        }
        catch (Exception ex)
        {
            // Only the file name is logged, not the full path.
            _logger.LogWarning($"[ImageResizer] NetVips failed for {Path.GetFileName(inputPath)}: {ex.Message}");
            return new ImageResizeResult { Success = false, Exception = ex };
        }
    }

    private ImageResizeResult TryResizeToFileWithMagick(string inputPath, string outputPath, uint maxDimension)
    {
        try
        {
            using MagickImage image = new(inputPath);

            int origWidth = (int)image.Width;
            int origHeight = (int)image.Height;

            // Resize keeps the aspect ratio and fits the image inside a maxDimension square, so
            // 4000x3000 with 800 gives 800x600.
            image.Resize(maxDimension, maxDimension);
            // Strip removes embedded profiles and comments to shrink the output; quality 85 only
            // affects lossy savers such as JPEG, and the format again comes from outputPath's
            // extension.
            image.Strip();
            image.Quality = 85;
            image.Write(outputPath);

            return new ImageResizeResult
            {
                Success = true,
                OriginalWidth = origWidth,
                OriginalHeight = origHeight,
                DecodedWidth = (int)image.Width,
                DecodedHeight = (int)image.Height,
                LibraryUsed = "ImageMagick"
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[ImageResizer] ImageMagick failed for {Path.GetFileName(inputPath)}: {ex.Message}");
            return new ImageResizeResult { Success = false, Exception = ex };
        }
    }

    private ImageResizeResult TryDecodeToJpegBytesWithVips(string inputPath, int maxDimension, out byte[] jpegBytes)
    {
        try
        {
            using Image image = Image.Thumbnail(inputPath, maxDimension);
            // The thumbnail is already scaled; the original's size comes from the file's header.
            using Image original = Image.NewFromFile(inputPath);

            int origWidth = original.Width;
            int origHeight = original.Height;

            // The buffer is encoded as JPEG whatever the input format was.
            jpegBytes = image.WriteToBuffer(JpegExtension);

            return new ImageResizeResult
            {
                Success = true,
                OriginalWidth = origWidth,
                OriginalHeight = origHeight,
                DecodedWidth = image.Width,
                DecodedHeight = image.Height,
                LibraryUsed = "NetVips"
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[ImageResizer] NetVips (JPEG bytes) failed for {Path.GetFileName(inputPath)}: {ex.Message}");
            jpegBytes = [];
            return new ImageResizeResult { Success = false, Exception = ex };
        }
    }

    private ImageResizeResult TryDecodeToJpegBytesWithMagick(string inputPath, uint maxDimension, out byte[] jpegBytes)
    {
        try
        {
            using MagickImage image = new(inputPath);

            int origWidth = (int)image.Width;
            int origHeight = (int)image.Height;

            image.Resize(maxDimension, maxDimension);
            image.Strip();
            image.Quality = 85;
            // The format must be set before ToByteArray, or the bytes would keep the source
            // format.
            image.Format = MagickFormat.Jpg;

            jpegBytes = image.ToByteArray();

            return new ImageResizeResult
            {
                Success = true,
                OriginalWidth = origWidth,
                OriginalHeight = origHeight,
                DecodedWidth = (int)image.Width,
                DecodedHeight = (int)image.Height,
                LibraryUsed = "ImageMagick"
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[ImageResizer] ImageMagick (JPEG bytes) failed for {Path.GetFileName(inputPath)}: {ex.Message}");
            jpegBytes = [];
            return new ImageResizeResult { Success = false, Exception = ex };
        }
    }

    private ImageResizeResult TryDecodeToRgbBytesWithVips(string inputPath, int targetWidth, int targetHeight, out byte[] rgb24Bytes)
    {
        try
        {
            using Image source = Image.NewFromFile(inputPath, access: NetVips.Enums.Access.Sequential);

            int origWidth = source.Width;
            int origHeight = source.Height;

            // Aspect-correct reduction: thumbnail to fit inside the target box without stretching.
            int reduceW = targetWidth;
            int reduceH = targetHeight;

            // Compares width-to-height ratios to see which edge limits the fit. For 4000x3000 into
            // 1920x1080, 1.33 is not above 1.78, so the width becomes round(4000 * 1080 / 3000) =
            // 1440 at height 1080. For 6000x2000, 3.0 is above 1.78, so the height becomes
            // round(2000 * 1920 / 6000) = 640 at width 1920.
            if ((double)source.Width / source.Height > (double)targetWidth / targetHeight)
            {
                reduceH = (int)Math.Round(source.Height * ((double)targetWidth / source.Width));
            }
            else
            {
                reduceW = (int)Math.Round(source.Width * ((double)targetHeight / source.Height));
            }

            using Image reduced = source.ThumbnailImage(reduceW, height: reduceH);

            // Flatten any alpha channel onto opaque black, force 3-band sRGB, and emit raw bytes.
            using Image rgb = reduced.Bands == 3
                ? reduced.Colourspace(NetVips.Enums.Interpretation.Srgb)
                : reduced.Flatten().Colourspace(NetVips.Enums.Interpretation.Srgb);

            using Image casted = rgb.Cast(NetVips.Enums.BandFormat.Uchar);

            // The buffer is packed with no row padding and may be smaller than the target box, so
            // consumers must use DecodedWidth and DecodedHeight, not the target size.
            rgb24Bytes = casted.WriteToMemory<byte>();

            return new ImageResizeResult
            {
                Success = true,
                OriginalWidth = origWidth,
                OriginalHeight = origHeight,
                DecodedWidth = casted.Width,
                DecodedHeight = casted.Height,
                LibraryUsed = "NetVips"
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[ImageResizer] NetVips (RGB decode) failed for {Path.GetFileName(inputPath)}: {ex.Message}");
            rgb24Bytes = [];
            return new ImageResizeResult { Success = false, Exception = ex };
        }
    }

    private ImageResizeResult TryDecodeToRgbBytesWithMagick(string inputPath, int targetWidth, int targetHeight, out byte[] rgb24Bytes)
    {
        try
        {
            using MagickImage image = new(inputPath);

            int origWidth = (int)image.Width;
            int origHeight = (int)image.Height;

            // Keeping the aspect ratio fits the image inside the target box, giving the same
            // 1440x1080 as libvips for 4000x3000 into 1920x1080.
            image.Resize(new MagickGeometry((uint)targetWidth, (uint)targetHeight) { IgnoreAspectRatio = false });
            image.ColorSpace = ColorSpace.sRGB;
            // Depth 8 makes ToByteArray emit one byte per channel; mapping RGB exports only the
            // colour channels, so alpha is dropped here rather than flattened onto black as in the
            // libvips path.
            image.Depth = 8;
            byte[]? pixels = image.GetPixels().ToByteArray(PixelMapping.RGB);
            // A null pixel export becomes an empty array, keeping the out value non-null.
            rgb24Bytes = pixels ?? Array.Empty<byte>();

            return new ImageResizeResult
            {
                Success = true,
                OriginalWidth = origWidth,
                OriginalHeight = origHeight,
                DecodedWidth = (int)image.Width,
                DecodedHeight = (int)image.Height,
                LibraryUsed = "ImageMagick"
            };
        }
        catch (Exception ex)
        {
            // As in the other helpers, the exception goes into the result so the caller can
            // inspect it after the fallback chain ends.
            _logger.LogWarning($"[ImageResizer] ImageMagick (RGB decode) failed for {Path.GetFileName(inputPath)}: {ex.Message}");
            rgb24Bytes = [];
            return new ImageResizeResult { Success = false, Exception = ex };
        }
    }
}
