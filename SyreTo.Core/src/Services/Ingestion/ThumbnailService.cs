/*
 * Generates JPEG-named thumbnails for images that lack a valid EXIF thumbnail, reusing earlier
 * output through a JSON cache that maps a hash of each source path and its last write time to a
 * thumbnail file name. DoWorkAsync loads that cache, runs ProcessWorkItemAsync over the batch in
 * parallel, then writes the cache back and hands the collected results to the repository through
 * SaveResultsAsync. Each item goes through GenerateThumbnailAsync, which checks the in-memory
 * cache under a lock and otherwise calls the image resizer and records the new file name. The
 * cache dictionary is shared across parallel workers, so lookups and additions go through one lock
 * and file writes through a semaphore.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyreTo.Core.Configuration;
using SyreTo.Core.Helpers;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

namespace SyreTo.Core.Services.Ingestion;

/// <summary>
/// Work selection, batch processing and result saving plug into the base class; thumbnails come
/// from the async path through DoWorkAsync.
/// </summary>
public sealed class ThumbnailService : PhotoProcessingServiceBase, IPhotoProcessingService
{
    /// <summary>
    /// Serializes writes of the cache JSON file; a SemaphoreSlim is used because the write is
    /// awaited while it is held.
    /// </summary>
    private readonly SemaphoreSlim _cacheLockFile = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards every lookup and insert on _cache while parallel workers run GenerateThumbnailAsync.
    /// </summary>
    private readonly System.Threading.Lock _cacheLockMemoryObj = new System.Threading.Lock();

    private readonly string _thumbnailDirectory;
    private readonly string _cachePath;
    private readonly string _imageFormat = ".jpg";
    /// <summary>
    /// Maps the key from ComputeHashKey to a thumbnail file name relative to _thumbnailDirectory.
    /// Empty after construction; DoWorkAsync replaces it with the loaded file at the start of each
    /// batch.
    /// </summary>
    private Dictionary<string, string> _cache;

    private readonly ImageResizer _imageResizer;

    /// <summary>
    /// Read from the settings on every access, so each work item uses the size configured at that
    /// moment.
    /// </summary>
    private int MaxThumbnailSize => LiveGallerySettings.ThumbnailMaxSize;

    public ThumbnailService(
        IImageRepository imageRepository,
        LiveGallerySettings settings,
        ILiveGalleryLogger logger,
        CancellationToken cancellationToken,
        ImageResizer imageResizer) : base(imageRepository, settings, logger, cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(imageResizer);
        _imageResizer = imageResizer;

        // Combining with an empty subdirectory yields the configured directory itself, which is
        // created if missing.
        _thumbnailDirectory = CreateDirectoryIfNotExists(settings.Directory_Thumbnails, string.Empty);
        // The cache file sits inside the same directory as the thumbnails it indexes.
        _cachePath = Path.Combine(_thumbnailDirectory, "thumbcache.json");
        _cache = new();
    }

    /// <summary>
    /// Kept as an expression tree so the caller can compose it into a query. An image qualifies
    /// when IsValidImage is true or null, HasValidExifThumbnail is explicitly false (null does not
    /// qualify), and no successful result is recorded under this service's name; a failed earlier
    /// result does not by itself exclude it.
    /// </summary>
    public override Expression<Func<ImageEntity, bool>> WorkFilterPredicate =>
        image =>
            (image.IsValidImage != false) && // Only process images that are not already known to be invalid
            (image.HasValidExifThumbnail != null && image.HasValidExifThumbnail == false) && // Only process images where we don't already have a valid EXIF thumbnail
            !image.ImageProcessingServiceResults.Any(result =>
                result.ImageProcessingService != null &&
                result.ImageProcessingService.ServiceName == nameof(ThumbnailService) &&
                result.Success);

    // Synchronous version - not used for actual ingestion since it cannot properly generate thumbnails asynchronously.
    // The StartWorkAsync() -> DoWorkAsync() -> * Flow handles this asynchronously
    public override IPhotoProcessingResult ProcessPhoto(string filename)
    {
        return new ThumbnailCreationResult
        {
            Success = false,
            Notes = "Use ProcessWorkItemAsync or StartWorkAsync for proper async thumbnail generation"
        };
    }

    /* Calls the image repository to save thumbnail results
     *   Thumbnail results need custom handling because they can be shared between multiple thumbnail records
     */
    protected override Task SaveResultsAsync(List<IPhotoProcessingResult> results, CancellationToken cancellationToken)
    {
        var thumbnailResults = results
            .OfType<ThumbnailCreationResult>()
            .ToList();

        // An empty filtered list skips the repository call entirely and returns an already
        // completed task.
        if (thumbnailResults.Count <= 0) {
            return Task.CompletedTask;
        }

        return _imageRepository.HandleThumbnailCreationResultAsync(thumbnailResults, cancellationToken);
    }

    public override async Task<IEnumerable<IPhotoProcessingResult>> DoWorkAsync(List<ImageEntity> workItems)
    {
        var results = new List<IPhotoProcessingResult>();
        // Reloaded every batch so the dictionary reflects the file written by the previous batch
        // or run.
        _cache = await LoadCacheAsync().ConfigureAwait(false);
        var bag = new ConcurrentBag<IPhotoProcessingResult>();

        // Success breaks out after one pass; after an OperationCanceledException the continue
        // returns to this token check.
        while (!CancellationToken.IsCancellationRequested)
        {
            try
            {
                // A null or empty list exits immediately; the finally still runs but has nothing
                // to flush.
                if (workItems == null || workItems.Count == 0) break;

                // Process Thumbnail work items
                int maxDegree = Math.Max(1, Environment.ProcessorCount / 2);

                // Parallelism is half the processor count, at least one: 8 cores give 4 workers, a
                // single core gives 1 because 1/2 is 0. Cancelling the shared token stops new
                // items from starting and makes ForEachAsync throw OperationCanceledException.
                await Parallel.ForEachAsync(workItems,
                    new ParallelOptions { MaxDegreeOfParallelism = maxDegree, CancellationToken = CancellationToken },
                    async (workItem, ct) =>
                    {
                        // A failure in one item is logged and that item gets no result, while the
                        // rest of the batch continues.
                        try
                        {
                            var res = await ProcessWorkItemAsync(workItem, ct).ConfigureAwait(false);
                            res.StopProcessingTimer();
                            bag.Add(res);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"{nameof(ThumbnailService)}: Error processing thumbnail for image ID={workItem.Id} Path={workItem.FullPath}: {ex.Message}");
                            // continue but don't add
                        }
                    }).ConfigureAwait(false);

                // The bag is copied only after every worker has finished, so each completed item
                // is added here once.
                results.AddRange(bag);

                if (CancellationToken.IsCancellationRequested)
                {
                    // shutdown requested: exit loop, finally will flush remaining results
                    Logger.LogInformation($"{nameof(ThumbnailService)}: Cancellation requested after {results.Count} completed items — flushing.");
                }

                // Skipped when cancellation throws; the catch below saves the cache in that case.
                await SaveCacheAsync().ConfigureAwait(false);
                // Break still runs the finally, which saves the collected results.
                break;
            }
            catch (OperationCanceledException)
            {
                // Items that completed before cancellation are still in the bag, so they are kept
                // and the cache entries they added are written to disk.
                results.AddRange(bag);
                await SaveCacheAsync().ConfigureAwait(false);
                // We were cancelled - exit loop. Finally block will flush results.
                // Log and continue to finally that will attempt banking.
                Logger.LogInformation($"{nameof(ThumbnailService)}: OperationCanceledException — {results.Count} completed items will be banked.");
                continue;
            }
            finally
            {
                if (results.Count > 0)
                {
                    Logger.LogInformation($"{nameof(ThumbnailService)}: Flushing {results.Count} completed results to database...");
                    try
                    {
                        // CancellationToken.None lets the flush run even though the service token
                        // may already be cancelled; a failure here is logged and the results are
                        // still returned.
                        await SaveResultsAsync(results, CancellationToken.None).ConfigureAwait(false);
                        Logger.LogInformation($"{nameof(ThumbnailService)}: Successfully banked {results.Count} results.");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, $"{nameof(ThumbnailService)}: Failed to flush {results.Count} results after cancellation.");
                    }
                }
            }
        }

        return results;
    }

    protected override async ValueTask<IPhotoProcessingResult> ProcessWorkItemAsync(ImageEntity workItem, CancellationToken cancellationToken)
    {
        Logger.LogDebug($"{nameof(ThumbnailService)}: Processing {workItem.FullPath}");

        // Passes the configured maximum size rather than the method's default of 800.
        ThumbnailCreationResult result = await GenerateThumbnailAsync(workItem.FullPath, MaxThumbnailSize).ConfigureAwait(false);
        result.WorkItemId = workItem.Id;
        result.MediaSourceDirectoryEntityId = workItem.MediaSourceDirectoryEntityId;
        result.ImageEntity = workItem;

        // If the thumbnail generation signals invalid image, set the flag
        if (!result.Success)
        {
            // Marks the tracked entity itself invalid, so WorkFilterPredicate no longer selects it
            // once this change is saved.
            result.ImageEntity.IsValidImage = false;
        }

        return result;
    }

    private Task<ThumbnailCreationResult> GenerateThumbnailAsync(string filePath, int size = 800)
    {
        // A blank path returns a failed result with no thumbnail model.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            Logger.LogError($"{nameof(ThumbnailService)}: File path is empty. Cannot generate thumbnail.");
            return Task.FromResult(new ThumbnailCreationResult { Success = false });
        }

        Stopwatch serviceStopwatch = Stopwatch.StartNew();
        var result = new ThumbnailCreationResult();
        // Width and Height start at the requested size and are replaced by the decoded dimensions
        // on a fresh render; Hash is filled just below.
        result.ThumbnailModel = new ThumbnailItem()
        {
            DateCreatedUtc = DateTime.UtcNow,
            Hash = string.Empty,
            Height = size,
            Width = size,
            Format = _imageFormat,
        };

        Logger.LogDebug($"{nameof(ThumbnailService)}: Starting thumbnail generation for {filePath}, Extension: {Path.GetExtension(filePath)}");

        // Compute cache key
        result.ThumbnailModel.Hash = ComputeHashKey(filePath);
        // A hit needs both a cache entry and the file still on disk; if the file is gone the image
        // is rendered again and the entry overwritten.
        using (_cacheLockMemoryObj.EnterScope())
        {
            if (_cache.TryGetValue(result.ThumbnailModel.Hash, out string cachedThumb))
            {
                var cachedFile = new FileInfo(Path.Combine(_thumbnailDirectory, cachedThumb));
                if (cachedFile.Exists)
                {
                    result.ThumbnailModel.FileName = cachedThumb;
                    // A cache hit reports the configured maximum as its dimensions, not the size
                    // actually stored, and sets no original image dimensions.
                    result.ThumbnailModel.Width = MaxThumbnailSize;
                    result.ThumbnailModel.Height = MaxThumbnailSize;
                    result.ThumbnailModel.Cached = true;
                    result.ThumbnailModel.FileSizeBytes = cachedFile.Length;
                    result.Success = true;

                    serviceStopwatch.Stop();
                    Logger.LogDebug($"{nameof(ThumbnailService)}: Cache hit for {filePath}, Time: {serviceStopwatch.ElapsedMilliseconds}ms");
                    return Task.FromResult(result);
                }
            }
        }
        // New file names are random GUIDs, so the name carries nothing of the source path; the
        // link back to the source exists only through the cache key.
        result.ThumbnailModel.FileName = GetThumbnailPath(filePath);
        Logger.LogDebug($"{nameof(ThumbnailService)}: Cache miss for {filePath}, proceeding with generation");

        // Determine file type
        string extension = Path.GetExtension(filePath);
        string outputFile = Path.Combine(_thumbnailDirectory!, result.ThumbnailModel.FileName);

        Stopwatch timedStopWatch = Stopwatch.StartNew();

        // The resize runs synchronously on the calling worker thread, and the Task returned by
        // this method is already completed.
        ImageResizeResult operationResult = _imageResizer.TryResizeToFile(filePath, outputFile, size);
        timedStopWatch.Stop();

        if (!operationResult.Success)
        {
            // Success is not set on this path, which ProcessWorkItemAsync treats as an invalid
            // image; nothing is added to the cache.
            result.Error = true;
            result.ErrorMessage = $"Both libraries failed to process: {extension}";
            Logger.LogWarning($"{nameof(ThumbnailService)}: Thumbnail generation failed for {filePath}, Total Time: {serviceStopwatch.ElapsedMilliseconds}ms, Reason: {result.ErrorMessage}");

            serviceStopwatch.Stop();
            return Task.FromResult(result);
        }

        Logger.LogDebug($"{nameof(ThumbnailService)}: {operationResult.LibraryUsed} processing for {filePath}, Time: {timedStopWatch.ElapsedMilliseconds}ms");

        // Populate result
        result.ThumbnailModel.Width = operationResult.DecodedWidth;
        result.ThumbnailModel.Height = operationResult.DecodedHeight;
        result.OriginalImage_Width = operationResult.OriginalWidth;
        result.OriginalImage_Height = operationResult.OriginalHeight;

        var outputFileInfo = new FileInfo(outputFile);
        // A missing output file records a size of zero instead of throwing.
        result.ThumbnailModel.FileSizeBytes = outputFileInfo.Exists ? outputFileInfo.Length : 0;
        result.Success = true;
        result.IsValidImage = true;

        // Save to cache
        SaveAddToCache(result.ThumbnailModel.Hash, result.ThumbnailModel.FileName);

        serviceStopwatch.Stop();
        Logger.LogInformation($"{nameof(ThumbnailService)}: Generated {Path.GetFileName(filePath)} in {serviceStopwatch.ElapsedMilliseconds}ms ({operationResult.LibraryUsed})");

        return Task.FromResult(result);
    }

    public Task<ThumbnailCreationResult> BenchmarkGenerateThumbnailAsync(string filePath, int size = 800)
    {
        // Exposes the private generation path without the work item wiring, so no entity fields
        // are updated.
        return GenerateThumbnailAsync(filePath, size);
    }

    public async Task<Dictionary<string, string>> BenchmarkLoadCacheAsync(string cachePath)
    {
        if (!File.Exists(cachePath)) return new Dictionary<string, string>();

        // Unlike LoadCacheAsync, a read or parse error here propagates to the caller and the file
        // is left in place.
        var fs = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
        await using (fs.ConfigureAwait(false))
        {
            var dict = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(fs).ConfigureAwait(false);
            return dict ?? new Dictionary<string, string>();
        }
    }

    private static string ComputeHashKey(string path)
    {
        // Including the last write time means an edited file gets a new key, so an older thumbnail
        // is not reused for it.
        long ticks = File.GetLastWriteTimeUtc(path).Ticks;
        string combined = $"{path}_{ticks}";

        // Fast-path: small keys, stackalloc + span-based hash
        int maxBytes = Encoding.UTF8.GetMaxByteCount(combined.Length);
        // GetMaxByteCount is a worst-case bound, so keys whose bound fits under this limit are
        // encoded on the stack and larger ones use a pooled buffer.
        const int thresholdBytes = 1536; // conservative stack threshold
        if (maxBytes <= thresholdBytes)
        {
            Span<byte> utf8 = stackalloc byte[maxBytes];
            int written = Encoding.UTF8.GetBytes(combined.AsSpan(), utf8);
            Span<byte> hash = stackalloc byte[16];
            // Only the bytes actually written are hashed; the 16-byte MD5 digest becomes a
            // 24-character Base64 key.
            MD5.HashData(utf8.Slice(0, written), hash);
            return Convert.ToBase64String(hash);
        }

        // Rarely needed fallback for very large keys
        var rented = ArrayPool<byte>.Shared.Rent(maxBytes);
        // A rented array can be longer than requested, so the span is sliced to the written length
        // before hashing.
        try
        {
            int written = Encoding.UTF8.GetBytes(combined.AsSpan(), rented.AsSpan());
            Span<byte> hash = stackalloc byte[16];
            MD5.HashData(rented.AsSpan(0, written), hash);
            return Convert.ToBase64String(hash);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    private string GetThumbnailPath(string input)
    {
        return Guid.NewGuid().ToString() + ".jpg";
    }

    private async Task<Dictionary<string, string>> LoadCacheAsync()
    {
        // A missing cache file gives an empty cache rather than an error.
        if (!File.Exists(_cachePath)) return new Dictionary<string, string>();

        try
        {
            var fs = new FileStream(_cachePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
            await using (fs.ConfigureAwait(false))
            {
                var dict = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(fs).ConfigureAwait(false);
                return dict ?? new Dictionary<string, string>();
            }
        }
        catch(Exception ex) 
        {
            // Any read or parse failure deletes the cache file and starts empty, so the next
            // SaveCacheAsync writes a fresh one; thumbnails already on disk are then rendered
            // again instead of reused.
            Logger.LogError("Thumbnail file corrupt, likely from incomplete write on previous run - deleting for now.", ex.Message);
            try { File.Delete(_cachePath); } catch (Exception) { Logger.LogError("Error while deleting corrupt cache file.", ex.Message); }
            return new Dictionary<string, string>();
        }
    }

    private async Task SaveCacheAsync()
    {
        // Awaited before opening the file so two saves never write it at once.
        await _cacheLockFile.WaitAsync().ConfigureAwait(false);
        try
        {
            // FileMode.Create truncates any existing file, so the JSON always holds the whole
            // current dictionary.
            var fs = new FileStream(_cachePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
            await using (fs.ConfigureAwait(false))
            {
                await JsonSerializer.SerializeAsync(fs, _cache).ConfigureAwait(false);
            }
        }
        finally
        {
            _cacheLockFile.Release();
        }
    }

    private void SaveAddToCache(string key, string value)
    {
        using (_cacheLockMemoryObj.EnterScope())
        {
            // Indexer assignment overwrites an existing key, replacing an entry whose file was
            // missing on disk.
            _cache[key] = value;
        }
    }

    private string CreateDirectoryIfNotExists(string baseDir, string subDir)
    {
        // Returns the combined path whether or not it had to be created.
        string destination = Path.Combine(baseDir, subDir);

        if (!Directory.Exists(destination)) Directory.CreateDirectory(destination);

        return destination;
    }
}
