/*
 * Keeps one static catalogue of image file extensions and answers extension lookups against it.
 * Each entry is flagged for ImageMagick support, libvips support and inclusion in the free
 * licence. At type initialization the catalogue is projected into case-insensitive hash sets (all,
 * libvips and ImageMagick extensions) and into cached lists of the free formats and their
 * extensions. Each lookup is then a single set probe, and each property returns a prebuilt list.
 * Nothing changes after initialization, so the derived sets and lists always agree with the
 * catalogue. Lookups expect the extension with its leading dot, as in ".jpg".
 */
namespace SyreTo.Core.Helpers
{
    /// <summary>
    /// An image file format and which imaging libraries and licences support it.
    /// </summary>
    public class ImageFormat
    {
        public string Extension { get; }
        public string Description { get; }

        // Support flags
        public bool SupportedByImageMagick { get; }
        public bool SupportedByLibVips { get; }

        /// <summary>
        /// Has no setter outside the class, and only the five-argument constructor assigns it. A
        /// format built with the four-argument constructor is therefore never in the free licence
        /// lists.
        /// </summary>
        public bool SupportedByFreeLicence { get; private set; }

        /// <summary>
        /// Leaves SupportedByFreeLicence at its default of false.
        /// </summary>
        public ImageFormat(string extension, string description, bool supportedByImageMagick, bool supportedByLibVips)
        {
            Extension = extension;
            Description = description;
            SupportedByImageMagick = supportedByImageMagick;
            SupportedByLibVips = supportedByLibVips;
        }

        public ImageFormat(string extension, string description, bool supportedByImageMagick, bool supportedByLibVips, bool supportedByFreeLicence)
        {
            Extension = extension;
            Description = description;
            SupportedByImageMagick = supportedByImageMagick;
            SupportedByLibVips = supportedByLibVips;
            SupportedByFreeLicence = supportedByFreeLicence;
        }
    }

    public static class ImageFormatHelper
    {
        /// <summary>
        /// The single source for every derived set and list below, so an entry added here becomes
        /// visible to all lookups. Only .bmp, .jpeg, .jpg and .png pass supportedByFreeLicence:
        /// true, so these four make up the free lists, and all four are also ImageMagick formats.
        /// .avif and .svg are the only entries not marked for ImageMagick. Entries keep this order
        /// in the ALL and free extension lists.
        /// </summary>
        private static readonly List<ImageFormat> SupportedImageFormats_All = new()
        {
            new ImageFormat(".3fr", "Hasselblad 3FR Raw Image", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".arw", "Sony Alpha Raw", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".avci", "AV1 Image Format", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".bmp", "Bitmap Image File", supportedByImageMagick: true, supportedByLibVips: false,supportedByFreeLicence:true),
            new ImageFormat(".cals", "Continuous Acquisition and Life-cycle Support", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".cin", "Cineon Image File", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".dds", "DirectDraw Surface", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".dng", "Digital Negative", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".exr", "OpenEXR High Dynamic Range Image File", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".fits", "Flexible Image Transport System", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".gif", "Graphics Interchange Format", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".heic", "High Efficiency Image Format", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".heif", "High Efficiency Image Format", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".ico", "Icon File", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".j2c", "JPEG 2000", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".j2k", "JPEG 2000", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".jp2", "JPEG 2000", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".jpf", "JPEG 2000", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".jfif", "JPEG Interchange Format", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".jpe", "JPEG Image", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".jpeg", "JPEG Image", supportedByImageMagick: true, supportedByLibVips: true, supportedByFreeLicence:true),
            new ImageFormat(".jpg", "JPEG Image", supportedByImageMagick: true, supportedByLibVips: true, supportedByFreeLicence:true),
            new ImageFormat(".jxl", "JPEG XL Image", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".miff", "Magick Image File Format", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".png", "Portable Network Graphics", supportedByImageMagick: true, supportedByLibVips: true, supportedByFreeLicence:true),
            new ImageFormat(".pam", "Portable Arbitrary Map", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".pbm", "Portable Bitmap", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".pcd", "Kodak Photo CD", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".pgm", "Portable Graymap", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".ppm", "Portable Pixmap", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".pcx", "Paintbrush Bitmap", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".pfm", "Portable Float Map", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".pict", "Macintosh Picture File", supportedByImageMagick: true, supportedByLibVips: false),            
            new ImageFormat(".pct", "Macintosh Picture File", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".png8", "PNG 8-bit", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".png24", "PNG 24-bit", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".png32", "PNG 32-bit", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".pnm", "Portable Any Map", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".psd", "Adobe Photoshop Document", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".sgi", "Silicon Graphics Image", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".tga", "Truevision Targa", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".tiff", "Tagged Image File Format", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".tif", "Tagged Image File Format", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".webp", "Google WebP Image", supportedByImageMagick: true, supportedByLibVips: true),
            new ImageFormat(".xbm", "X Bitmap", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".xpm", "X Pixmap", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".xwd", "X Window Dump", supportedByImageMagick: true, supportedByLibVips: false),
            new ImageFormat(".avif", "AVIF Image Format", supportedByImageMagick: false, supportedByLibVips: true),
            new ImageFormat(".svg", "Scalable Vector Graphics", supportedByImageMagick: false, supportedByLibVips: true)
        };


        /// <summary>
        /// Static readonly fields initialize in textual order, so this field and those below must
        /// stay after SupportedImageFormats_All. Moved above it, they would read a null list during
        /// type initialization and the type would fail to load. OrdinalIgnoreCase lets ".JPG" or
        /// ".Png" match the lower-case entries.
        /// </summary>
        private static readonly HashSet<string> _allExtensions =
            new HashSet<string>(SupportedImageFormats_All.Select(f => f.Extension), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds only the extensions flagged for libvips. For example, .avif and .svg are here but
        /// not in the ImageMagick set, while .bmp is in the ImageMagick set only.
        /// </summary>
        private static readonly HashSet<string> _vipsExtensions =
            new HashSet<string>(SupportedImageFormats_All.Where(f => f.SupportedByLibVips).Select(f => f.Extension), StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> _imageMagickExtensions =
           new HashSet<string>(SupportedImageFormats_All.Where(f => f.SupportedByImageMagick).Select(f => f.Extension), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Computed once. The free properties return these same list instances on every call rather
        /// than building new ones.
        /// </summary>
        private static readonly List<ImageFormat> _formatsFreeCached = SupportedImageFormats_All.Where(f => f.SupportedByFreeLicence).ToList();
        /// <summary>
        /// Reads _formatsFreeCached, so it must stay below that field for the same
        /// initialization-order reason.
        /// </summary>
        private static readonly List<string> _extensionsFreeOnly = _formatsFreeCached.Select(f => f.Extension).ToList();
        private static readonly List<string> _extensionsAll = SupportedImageFormats_All.Select(f => f.Extension).ToList();

        /// <summary>
        /// Gets a list of formats supported by the free user licence.
        /// </summary>
        public static IReadOnlyList<ImageFormat> SupportedImageFormats_Free => _formatsFreeCached;

        /// <summary>
        /// Gets the extensions of the formats supported by the free user licence.
        /// </summary>
        public static IReadOnlyList<string> SupportedImageExtensions_FreeOnly => _extensionsFreeOnly;

        public static IReadOnlyList<string> SupportedImageExtensions_ALL => _extensionsAll;


        /// <summary>
        /// Entries come back in declaration order. The ImageFormat objects are shared rather than
        /// copied, and their properties cannot be set from outside the class.
        /// </summary>
        public static IReadOnlyList<ImageFormat> GetExhaustiveSupportedImageFormats()
        {
            // Return a read-only view so the caller can't modify our static list
            return SupportedImageFormats_All.AsReadOnly();
        }

        /// <summary>
        /// Checks if the given file extension corresponds to a supported image format.
        /// </summary>
        /// <param name="extension">The file extension to check.</param>
        /// <returns>True if the format is supported.</returns>
        public static bool IsSupportedImageFormat(string extension)
        {
            // Tests against the union of both libraries' extensions, since every catalogue entry
            // goes into this set. An extension without the leading dot, such as "jpg", returns
            // false.
            return _allExtensions.Contains(extension);
        }

        /// <summary>
        /// Check if the given extension is supported by libvips.
        /// See: "SupportedImageFormats" to see image extension support for libvips.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static bool IsSupportedImageFormat_VIPS(string extension)
        {
            // For example, ".heic" returns true and ".jxl" returns false, since .jxl is flagged
            // for ImageMagick only.
            return _vipsExtensions.Contains(extension);
        }

        /// <summary>
        /// Check if the given extension is supported by image magick.
        /// See: "SupportedImageFormats" to see image extension support for image magick.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        public static bool IsSupportedImageFormat_ImageMagick(string extension)
        {
            // For example, ".TIFF" returns true through the case-insensitive comparer, while
            // ".svg" returns false.
            return _imageMagickExtensions.Contains(extension);
        }
    }
}
