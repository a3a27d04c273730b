/*
 * Keeps the database side of image processing in step with the running services. Every write here
 * takes the shared WriteSemaphore and uses its own short-lived context from the factory.
 * Thumbnails reported missing are deleted, and the owning image's thumbnail flags are recomputed.
 * Processing service types are registered by class name and cached in _imageProcessingServices;
 * LookupService reads only that cache, so SyncImageProcessingServicesAsync must run before results
 * are recorded. The rest builds count snapshots, streams library statistics as partial patches
 * through a channel and merges them into one LibraryStats, and inserts tags.
 */
using Microsoft.EntityFrameworkCore;
using SyreTo.Core.Configuration;
using SyreTo.Core.Models;
using SixLabors.ImageSharp.Formats;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using NetVips;
using System.Collections.Immutable;
using SixLabors.ImageSharp;
using static System.Net.Mime.MediaTypeNames;
using System.Data;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp.Metadata.Profiles.Xmp;
using SyreTo.Core.Logging;
using System.Collections.Frozen;
using SyreTo.Core.Interfaces;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Caching.Memory;
namespace SyreTo.Core.DataBase
{
    public partial class DatabaseService : IAsyncDisposable, IDisposable, IImageRepository
    {
        /// <summary>
        /// Deletes the thumbnail row whose key is result.WorkItemId, then resets the owning image's
        /// HasThumbnail and PrimaryThumbnail from whatever thumbnail rows remain. If no row has
        /// that key, the method returns and changes nothing.
        /// </summary>
        private async Task HandleMissingThumbnailResultAsync(MissingThumbnailResult result, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(result);

            // The lock is held across the delete, the recount and the update, so no other writer
            // can add or remove thumbnails for the same image between these steps.
            await using var writeLock = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken);
            using var dbContext = _dbContextFactory.CreateDbContext();

            // WorkItemId is looked up as the Thumbnails primary key here, not as an image id.
            var thumbnail = await dbContext.Thumbnails.FindAsync(new object[] { result.WorkItemId }, cancellationToken).ConfigureAwait(false);;
            if (thumbnail == null) return;

            // The image id is taken from the tracked entity before it is removed; the follow-up
            // queries and the update are keyed on it.
            int imageId = thumbnail.ImageEntityId;

            dbContext.Thumbnails.Remove(thumbnail);
            // The delete is saved first because the queries below run against the database, where
            // an unsaved delete would still show up.
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            bool stillHasThumbnails = await dbContext.Thumbnails
                .AnyAsync(t => t.ImageEntityId == imageId, cancellationToken)
                .ConfigureAwait(false);

            // The remaining thumbnail with the lowest Id becomes the new primary. For example, if
            // ids 7 and 12 remain, the file name of 7 is used. When none remain it is null, which
            // matches stillHasThumbnails being false.
            string? replacementPrimaryThumbnail = await dbContext.Thumbnails
                .Where(t => t.ImageEntityId == imageId)
                .OrderBy(t => t.Id)
                .Select(t => t.FileName)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            // ExecuteUpdateAsync sends one set-based UPDATE straight to the database and skips the
            // change tracker, so the image entity never has to be loaded.
            await dbContext.ImageEntities
                .Where(i => i.Id == imageId)
                .ExecuteUpdateAsync(i => i
                    .SetProperty(x => x.HasThumbnail, stillHasThumbnails)
                    .SetProperty(x => x.PrimaryThumbnail, replacementPrimaryThumbnail),
                    cancellationToken)
                .ConfigureAwait(false)           ;
        }

        /// <summary>
        /// Adds a row for each service whose runtime class name is not yet stored, then reloads the
        /// whole table into the cache that LookupService reads. Existing rows are never removed or
        /// renamed.
        /// </summary>
        public async Task SyncImageProcessingServicesAsync(List<IPhotoProcessingService> services, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(services);

        await using var writeLock = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken);
        using var context = _dbContextFactory.CreateDbContext();

        var existingServices = await context.ImageProcessingServices
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var service in services)
        {
            // The bare type name, without namespace, is the key that LookupService later matches
            // against.
            var name = service.GetType().Name;

            if (existingServices.FirstOrDefault(s => s.ServiceName == name) == null)
            {
                context.ImageProcessingServices.Add(new ImageProcessingService
                {
                    ServiceName = name
                });
            }
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The cache is reloaded after saving so that new entries carry their database-assigned
            // Ids, which are written as ServiceId on result rows.
            var final = await context.ImageProcessingServices
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            _imageProcessingServices = final;
        }

    /// <summary>
    /// Works only on the in-memory cache and never queries the database. The match on ServiceName
    /// is exact and case-sensitive, and both an empty cache and an unknown name throw.
    /// </summary>
    public ImageProcessingService LookupService(string serviceName)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            throw new ArgumentException("Service name must not be empty", nameof(serviceName));
        }

        if (_imageProcessingServices == null)
        {
            throw new InvalidOperationException(
                "ImageProcessingServices cache is not initialized. Call SyncImageProcessingServicesAsync first.");
        }

            var service = _imageProcessingServices.FirstOrDefault(s => s.ServiceName == serviceName);

            if (service == null)
            {
                throw new InvalidOperationException(
                    $"[DatabaseService] Service '{serviceName}' not found in cache.");
            }

            return service;
        }

        /// <summary>
        /// Records one ImageProcessingServiceResult per input and returns one ImageModel per input,
        /// in input order. All rows go in with a single SaveChanges. If any WorkItemId has no
        /// matching image, the method throws before anything is added, so nothing is saved.
        /// </summary>
        public async Task<List<ImageModel>> AddImageProcessingServiceResultToEntityAsync(
            List<IPhotoProcessingResult> results,
            string serviceName,
            CancellationToken cancellationToken)
        {
            var output = new List<ImageModel>();

            await using var writeLock = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken);
            using var dbContext = _dbContextFactory.CreateDbContext();

            // A missing cache or an unknown name throws here; the write lock is still released by
            // its await using.
            var service = LookupService(serviceName);

            // 🔥 preload all required images in ONE query
            var workItemIds = results.Select(r => r.WorkItemId).Distinct().ToList();

            // Fetches every referenced image in one query, including its directory and volume.
            // Tracking is off because the entities are only read and converted. The ids are made
            // distinct first, but repeated WorkItemIds in results still each produce a result row
            // and an output model.
            var imageLookup = (await dbContext.ImageEntities
    .Include(i => i.StorageDirectory)
        .ThenInclude(sd => sd.StorageVolume)
    .AsNoTracking()
    .Where(i => workItemIds.Contains(i.Id))
    .ToListAsync(cancellationToken)
    .ConfigureAwait(false))
    .ToDictionary(i => i.Id);
            var newResults = new List<ImageProcessingServiceResult>();

            foreach (var result in results)
            {
                if (!imageLookup.TryGetValue(result.WorkItemId, out var image))
                {
                    throw new InvalidOperationException(
                        $"ImageEntity with Id {result.WorkItemId} not found.");
                }

                // ProcessedAtUtc is read per result, so entries in one batch can differ slightly.
                // DurationSeconds is the TimeSpan in fractional seconds, e.g. 1500 ms becomes 1.5.
                newResults.Add(new ImageProcessingServiceResult
                {
                    ImageEntityId = image.Id,
                    ProcessedAtUtc = DateTime.UtcNow,
                    Success = result.Success,
                    Notes = $"{result.GetType().Name} processed.",
                    DurationSeconds = result.GetProcessingDuration().TotalSeconds,
                    ServiceId = service.Id
                });

                // Models are appended in input order, so output[i] corresponds to results[i].
                output.Add(image.ToImageModel(_liveGallerySettings));
            }

            dbContext.ImageProcessingServiceResults.AddRange(newResults);

            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            return output;
        }

        // Convenience single-result overload
        private async Task<ImageModel?> AddImageProcessingServiceResultToEntityAsync(
            IPhotoProcessingResult result,
            string serviceName,
                      CancellationToken cancellationToken)
        {
            var results = new List<IPhotoProcessingResult> { result };
            var list = await AddImageProcessingServiceResultToEntityAsync(results, serviceName, cancellationToken).ConfigureAwait(false);
            // For one input, the batch call either throws or returns exactly one model.
            return list.FirstOrDefault();
        }

        /// <summary>
        /// Builds a fresh snapshot from separate count queries without taking the write lock, so
        /// counts can come from slightly different moments if writes happen in between.
        /// </summary>
        public async Task<DatabaseSnapshot> CreateSnapshotAsync(CancellationToken cancellationToken = default)
        {
            await using var context = _dbContextFactory.CreateDbContext();

            var snapshot = new DatabaseSnapshot
            {
                SnapshotTimestamp = DateTime.UtcNow
            };

            // The count queries run one after another, since the context allows one operation at a time.
            snapshot.TotalMediaItems = await context.ImageEntities.CountAsync(cancellationToken);
            snapshot.TotalPhotos = 0;
            snapshot.TotalVideos = 0;
            snapshot.TotalFaces = await context.Faces.CountAsync(cancellationToken);
            snapshot.TotalPeople = await context.People.CountAsync(cancellationToken);
            snapshot.TotalTags = await context.Tags.CountAsync(cancellationToken);
            snapshot.MediaSourceDirectories = await context.MediaSourceDirectories.CountAsync(cancellationToken);

            // An image counts as pending when it has no related ThumbnailItems rows at all.
            snapshot.ItemsPendingThumbnails = await context.ImageEntities
        .CountAsync(i => !i.ThumbnailItems.Any(), cancellationToken);
            snapshot.ItemsPendingFaceDetection = 0;
            snapshot.ItemsPendingMetadataExtraction = 0;

            // Faces with no PersonId assigned count as unidentified.
            snapshot.UnidentifiedFaces = await context.Faces
                .CountAsync(f => f.PersonId == null, cancellationToken);

            return snapshot;
        }

        /// <summary>
        /// Updates the caller's instance in place so everyone holding it sees the new values. The
        /// fresh snapshot is built completely before any field is copied, so if a query fails the
        /// old values stay intact.
        /// </summary>
        public async Task RefreshSnapshotAsync(DatabaseSnapshot snapshot, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(snapshot);

            var newSnapshot = await CreateSnapshotAsync(cancellationToken);

            // Copy over the fresh values
            snapshot.TotalMediaItems = newSnapshot.TotalMediaItems;
            snapshot.TotalPhotos = newSnapshot.TotalPhotos;
            snapshot.TotalVideos = newSnapshot.TotalVideos;
            snapshot.TotalFaces = newSnapshot.TotalFaces;
            snapshot.TotalPeople = newSnapshot.TotalPeople;
            snapshot.TotalTags = newSnapshot.TotalTags;
            snapshot.MediaSourceDirectories = newSnapshot.MediaSourceDirectories;
            snapshot.ItemsPendingThumbnails = newSnapshot.ItemsPendingThumbnails;
            snapshot.ItemsPendingFaceDetection = newSnapshot.ItemsPendingFaceDetection;
            snapshot.ItemsPendingMetadataExtraction = newSnapshot.ItemsPendingMetadataExtraction;
            snapshot.UnidentifiedFaces = newSnapshot.UnidentifiedFaces;
            snapshot.SnapshotTimestamp = newSnapshot.SnapshotTimestamp;
        }

        /// <summary>
        /// Returns at once; a background task fills an unbounded channel while the caller
        /// enumerates it. On normal completion or cancellation the writer is completed cleanly, and
        /// cancellation is also logged as a warning. Any other exception completes the channel with
        /// that error, which ReadAllAsync then rethrows to the reader. SingleReader is true because
        /// only the returned enumerable reads; SingleWriter is false, so concurrent writes are
        /// allowed.
        /// </summary>
        public IAsyncEnumerable<LibraryStatsPatch> StreamLibraryStatsAsync(CancellationToken cancellationToken = default)
        {
            var channel = Channel.CreateUnbounded<LibraryStatsPatch>(
            new UnboundedChannelOptions { SingleWriter = false, SingleReader = true });
            _ = Task.Run(async () =>
            {
                // Completes the writer as soon as cancellation is requested, ending the reader
                // even while a query is still running. The registration is disposed when the task
                // ends.
                await using var ct = cancellationToken.Register(() => channel.Writer.TryComplete());
                try
                {
                        await StreamLibraryStatsCoreAsync(channel.Writer, cancellationToken).ConfigureAwait(false);
                        channel.Writer.TryComplete();
                    }
                    catch (OperationCanceledException ex)
                    {
                        var cancelIndicator = "Operation was canceled by request";
                        LogEx.CopyableMessage(ex.Message, $"{ex.Message} {cancelIndicator}", LogLevel.Warning);
                        channel.Writer.TryComplete();
                    }
                catch (Exception ex)
                {
                    channel.Writer.TryComplete(ex);
                }
            }, cancellationToken);
            // The same token is passed so a reader waiting on an empty channel also stops on
            // cancellation.
            return channel.Reader.ReadAllAsync(cancellationToken);
        }

        /// <summary>
        /// Runs a single query, writes one patch to the channel, and returns.
        /// </summary>
        private static async Task RunQueryPatchAsync<T>(
            Func<Task<T>> query,
            Action<LibraryStatsPatch, T> apply,
            ChannelWriter<LibraryStatsPatch> writer,
            CancellationToken cancellationToken)
        {
            var result = await query().ConfigureAwait(false);
            // Checked after the query returns so that a run canceled mid-query does not publish a
            // late patch.
            cancellationToken.ThrowIfCancellationRequested();

            var patch = new LibraryStatsPatch();
            // A new patch has all fields null, and apply fills only what this query produced;
            // consumers merge patches by taking the non-null fields.
            apply(patch, result);
            await writer.WriteAsync(patch, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Drains the stream and merges the patches field by field, with the last non-null value
        /// winning. Fields that no patch reports stay 0 or an empty list. Errors from the stream
        /// propagate to the caller. SnapshotUtc records when merging finished, not when each count
        /// was taken.
        /// </summary>
        public async Task<LibraryStats> GetLibraryStatsAsync(CancellationToken cancellationToken = default)
        {

            // Get counts from database
            var totalImages = 0;
            var imagesWithFaces = 0;
            var imagesWithFacialGrouping = 0;
            var imagesWithWlpgInferredIdentity = 0;
            var imagesWithGps = 0;
            var imagesWithThumbnails = 0;
            var imagesWithWlpgData = 0;
            var imagesWithExifData = 0;
            var panoramaCount = 0;
            var ultraPanoramaCount = 0;
            var verticalPanoramaCount = 0;
            IReadOnlyList<CountItem> byExtension = [];
            IReadOnlyList<CountItem> byCameraMake = [];
            IReadOnlyList<CountItem> byCameraModel = [];
            IReadOnlyList<CountItem> bySourceFolder = [];
            IReadOnlyList<CountItem> byYear = [];
            var imagesWithExifThumbnails = 0;
            var imagesWithGeneratedThumbnails = 0;
            var exactDuplicateCount = 0;
            var totalMetadataItems = 0;
            var imagesWithMetadata = 0;
            var totalWlpgNamedFaces = 0;
            var wlpgFacesMatchedToPerson = 0;
            var nearDuplicateCount = 0;
            // For example, if one patch has TotalImages 120 and a later one has 125, the result is
            // 125, and patches without TotalImages leave it unchanged.
            await foreach (var patch in StreamLibraryStatsAsync(cancellationToken).ConfigureAwait(false))
            {
                if (patch.TotalImages is not null)
                {
                    totalImages = patch.TotalImages.Value;
                }

                if (patch.ImagesWithFaces is not null)
                {
                    imagesWithFaces = patch.ImagesWithFaces.Value;
                }

                if (patch.ImagesWithFacialGrouping is not null)
                {
                    imagesWithFacialGrouping = patch.ImagesWithFacialGrouping.Value;
                }

                if (patch.ImagesWithWlpgInferredIdentity is not null)
                {
                    imagesWithWlpgInferredIdentity = patch.ImagesWithWlpgInferredIdentity.Value;
                }

                if (patch.ImagesWithGps is not null)
                {
                    imagesWithGps = patch.ImagesWithGps.Value;
                }

                if (patch.ImagesWithThumbnails is not null)
                {
                    imagesWithThumbnails = patch.ImagesWithThumbnails.Value;
                }

                if (patch.ImagesWithWlpgData is not null)
                {
                    imagesWithWlpgData = patch.ImagesWithWlpgData.Value;
                }

                if (patch.ImagesWithExifData is not null)
                {
                    imagesWithExifData = patch.ImagesWithExifData.Value;
                }

                if (patch.PanoramaCount is not null)
                {
                    panoramaCount = patch.PanoramaCount.Value;
                }

                if (patch.UltraPanoramaCount is not null)
                {
                    ultraPanoramaCount = patch.UltraPanoramaCount.Value;
                }

                if (patch.VerticalPanoramaCount is not null)
                {
                    verticalPanoramaCount = patch.VerticalPanoramaCount.Value;
                }

                if (patch.TotalMetadataItems is not null)
                {
                    totalMetadataItems = patch.TotalMetadataItems.Value;
                }

                if (patch.ImagesWithMetadata is not null)
                {
                    imagesWithMetadata = patch.ImagesWithMetadata.Value;
                }

                if (patch.TotalWlpgNamedFaces is not null)
                {
                    totalWlpgNamedFaces = patch.TotalWlpgNamedFaces.Value;
                }

                if (patch.WlpgFacesMatchedToPerson is not null)
                {
                    wlpgFacesMatchedToPerson = patch.WlpgFacesMatchedToPerson.Value;
                }

                if (patch.ImagesWithExifThumbnails is not null)
                {
                    imagesWithExifThumbnails = patch.ImagesWithExifThumbnails.Value;
                }

                if (patch.ImagesWithGeneratedThumbnails is not null)
                {
                    imagesWithGeneratedThumbnails = patch.ImagesWithGeneratedThumbnails.Value;
                }

                if (patch.ExactDuplicateCount is not null)
                {
                    exactDuplicateCount = patch.ExactDuplicateCount.Value;
                }

                if (patch.NearDuplicateCount is not null)
                {
                    nearDuplicateCount = patch.NearDuplicateCount.Value;
                }

                if (patch.ByFileExtension is not null)
                {
                    byExtension = patch.ByFileExtension;
                }

                if (patch.ByCameraMake is not null)
                {
                    byCameraMake = patch.ByCameraMake;
                }

                if (patch.ByCameraModel is not null)
                {
                    byCameraModel = patch.ByCameraModel;
                }

                if (patch.BySourceFolder is not null)
                {
                    bySourceFolder = patch.BySourceFolder;
                }

                if (patch.ByYear is not null)
                {
                    byYear = patch.ByYear;
                }
            }

            return new LibraryStats
            {
                TotalImages = totalImages,
                ImagesWithFaces = imagesWithFaces,
                ImagesWithFacialGrouping = imagesWithFacialGrouping,
                ImagesWithWlpgInferredIdentity = imagesWithWlpgInferredIdentity,
                ImagesWithGps = imagesWithGps,
                ImagesWithThumbnails = imagesWithThumbnails,
                ImagesWithExifThumbnails = imagesWithExifThumbnails,
                ImagesWithGeneratedThumbnails = imagesWithGeneratedThumbnails,
                ImagesWithWlpgData = imagesWithWlpgData,
                ImagesWithExifData = imagesWithExifData,
                TotalMetadataItems = totalMetadataItems,
                ImagesWithMetadata = imagesWithMetadata,
                TotalWlpgNamedFaces = totalWlpgNamedFaces,
                WlpgFacesMatchedToPerson = wlpgFacesMatchedToPerson,
                ExactDuplicateCount = exactDuplicateCount,
                NearDuplicateCount = nearDuplicateCount,
                PanoramaCount = panoramaCount,
                UltraPanoramaCount = ultraPanoramaCount,
                VerticalPanoramaCount = verticalPanoramaCount,
                ByFileExtension = byExtension,
                ByCameraMake = byCameraMake,
                ByCameraModel = byCameraModel,
                BySourceFolder = bySourceFolder,
                ByYear = byYear,
                SnapshotUtc = DateTime.UtcNow
            };
        }


        /// <summary>
        /// Sets CreatedAtUtc and UpdatedAtUtc to the same instant on the caller's object before
        /// waiting for the lock. It returns that same instance after saving, with whatever
        /// store-generated values EF writes back.
        /// </summary>
        public async Task<TagEntity> CreateTagAsync(TagEntity tag, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(tag);

            var now = DateTime.UtcNow;
            tag.CreatedAtUtc = now;
            tag.UpdatedAtUtc = now;

            await using var writeLock = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken);
            using var context = _dbContextFactory.CreateDbContext();

            context.Tags.Add(tag);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return tag;
        }
    }
}
