/*
 * Turns a file path or app URI string into a BitmapImage decoded at a fixed logical height.
 * Earlier bitmaps are reused through a process-wide cache of weak references, keyed by decode size
 * and path. Convert checks the cache first, then builds and caches a new bitmap on a miss. Static
 * counters record attempts, successes and failures across all instances, and every cache access
 * happens under one lock.
 */
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Threading;
using SyreTo.Core.Logging;

namespace SyreTo.Winui3.Converters;

/// <summary>
/// Converter that converts a file path (string) to a BitmapImage ImageSource
/// </summary>
public class PathToImageSourceConverter : IValueConverter
{
    /// <summary>
    /// The cap is checked after each insert. Past it, collected entries are swept, then at most one
    /// live entry is dropped.
    /// </summary>
    private const int MaxCacheEntries = 256;
    private static long _convertAttemptCount;
    private static long _convertSuccessCount;
    private static long _convertFailureCount;

    /// <summary>
    /// Each read is atomic, but the three are separate, so a snapshot taken during conversions can
    /// mix moments.
    /// </summary>
    public static (long Attempts, long Successes, long Failures) GetCountersSnapshot()
    {
        var attempts = Interlocked.Read(ref _convertAttemptCount);
        var successes = Interlocked.Read(ref _convertSuccessCount);
        var failures = Interlocked.Read(ref _convertFailureCount);
        return (attempts, successes, failures);
    }

    private static readonly object CacheLock = new();
    /// <summary>
    /// The ignore-case comparer makes "C:\A.jpg" and "c:\a.JPG" share one entry.
    /// </summary>
    private static readonly Dictionary<string, WeakReference<BitmapImage>> BitmapCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Changing this later gives new lookups a different key, while bitmaps cached under the old
    /// size stay.
    /// </summary>
    public int DecodeSize { get; set; } = 160;
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        Interlocked.Increment(ref _convertAttemptCount);
        if (value is string path && !string.IsNullOrEmpty(path))
        {
            // Bitmaps are cached per decode size, so each size gets its own entry.
            var cacheKey = $"{DecodeSize}|{path}";

            // A hit counts as a success without creating a bitmap.
            if (TryGetCachedBitmap(cacheKey, out var cached) && cached != null)
            {
                Interlocked.Increment(ref _convertSuccessCount);
                return cached;
            }

            try
            {
                // A relative path such as "img.png" fails the absolute parse and ends in the
                // catch, returning null.
                var uri = path.StartsWith("ms-appx://") || path.StartsWith("ms-appdata://")
                    ? new Uri(path)
                    : new Uri(path, UriKind.Absolute);

                // Only the height is set, so aspect ratio is kept: with DecodeSize 160 a 4000×3000
                // photo decodes to about 213×160.
                var bitmap = new BitmapImage(uri)
                {
                    DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical,
                    DecodePixelHeight = DecodeSize
                };
                CacheBitmap(cacheKey, bitmap);
                Interlocked.Increment(ref _convertSuccessCount);
                return bitmap;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _convertFailureCount);
                LiveGalleryLogger.Instance?.LogDebug($"[GalleryPerf] PathToImageSourceConverter failed to create bitmap: {ex.GetType().Name}");
                return null;
            }
        }
        return null;
    }

    private static bool TryGetCachedBitmap(string path, out BitmapImage bitmap)
    {
        bitmap = null;
        lock (CacheLock)
        {
            if (!BitmapCache.TryGetValue(path, out var weak) || weak == null)
            {
                return false;
            }

            // An entry whose bitmap was collected is dropped here, so the next miss can store a
            // fresh one.
            if (!weak.TryGetTarget(out var instance) || instance == null)
            {
                BitmapCache.Remove(path);
                return false;
            }

            bitmap = instance;
            return true;
        }
    }

    private static void CacheBitmap(string path, BitmapImage bitmap)
    {
        lock (CacheLock)
        {
            BitmapCache[path] = new WeakReference<BitmapImage>(bitmap);

            if (BitmapCache.Count <= MaxCacheEntries)
            {
                return;
            }

            var deadKeys = new List<string>();
            foreach (var kvp in BitmapCache)
            {
                if (!kvp.Value.TryGetTarget(out var _))
                {
                    deadKeys.Add(kvp.Key);
                }
            }
            foreach (var key in deadKeys)
            {
                BitmapCache.Remove(key);
            }

            // If every entry is still live, one key is removed: whichever the dictionary
            // enumerates first, which may be the one just added. Each call adds at most one key,
            // so this restores the count to the cap.
            if (BitmapCache.Count > MaxCacheEntries)
            {
                using var keyEnumerator = BitmapCache.Keys.GetEnumerator();
                if (keyEnumerator.MoveNext())
                {
                    BitmapCache.Remove(keyEnumerator.Current);
                }
            }
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
