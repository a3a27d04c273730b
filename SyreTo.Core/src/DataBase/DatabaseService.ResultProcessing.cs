/*
 * Writes batches of image processing results to the database. The thumbnail handler takes the
 * write semaphore, loads the referenced images with their thumbnails in one query, and attaches a
 * thumbnail row, dimensions and a service result record to each image it finds, then saves once
 * for the whole batch. The face identity handler drops null results and passes the rest to a
 * shared helper under the face identity service name.
 */
using SyreTo.Core.Interfaces;
using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.Linq;

namespace SyreTo.Core.DataBase
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Persists a batch of thumbnail creation results to the database.
        /// </summary>
        /// <param name="thumbnailCreationResults">The thumbnail creation results to persist.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Number of results successfully persisted.</returns>
        public async Task<int> HandleThumbnailCreationResultAsync( List<ThumbnailCreationResult> thumbnailCreationResults, CancellationToken cancellationToken )
        {
            ArgumentNullException.ThrowIfNull( thumbnailCreationResults );
            // An empty batch returns before the lock is taken or a context is created.
            if (thumbnailCreationResults.Count == 0)
                return 0;

            int savedCount = 0;

            await using (var _ = await AsyncSemaphoreLock.WaitAsync( WriteSemaphore, cancellationToken ))
            {
            using var dbContext = _dbContextFactory.CreateDbContext();

            // Ids are deduplicated and null entries skipped; a result whose image is not found is
            // skipped in the loop and not counted.
            var imageIds = thumbnailCreationResults.Where( r => r != null ).Select( r => r.WorkItemId ).Distinct().ToList();
            var imageEntities = ( await dbContext.ImageEntities
                .Include( i => i.ThumbnailItems )
                .Where( i => imageIds.Contains( i.Id ) ).ToListAsync( cancellationToken ).ConfigureAwait(false) )
                .ToDictionary( i => i.Id );

            var processedResults = new List<IPhotoProcessingResult>();

            // The service row is looked up by name once per batch; when no row has that name this
            // is null, and each result is stored with no service linked.
            var thumbnailService = dbContext.ImageProcessingServices.FirstOrDefault( s => s.ServiceName == "ThumbnailService");

            foreach (var item in thumbnailCreationResults)
            {
                if (item == null || !imageEntities.TryGetValue( item.WorkItemId, out var imageEntity ))
                    continue;

                // Ensures the collection exists before a thumbnail is added to it.
                imageEntity.ThumbnailItems ??= new List<ThumbnailItem>();

                var serviceResult = new ImageProcessingServiceResult
                {
                    ImageEntityId = item.WorkItemId,
                    ImageEntity = imageEntity,
                    ProcessedAtUtc = DateTime.UtcNow,
                    DurationSeconds = item.GetProcessingDuration().TotalSeconds,
                    Success = item.Success
                };
                serviceResult.ImageProcessingService = thumbnailService;
                // 2. Update ImageEntity properties based on the result
                imageEntity.IsValidImage = item.IsValidImage;

                if (item.Success)
                {
                    // Create thumbnail item
                    var thumbnailItem = item.ThumbnailModel.ToThumbnailItem();
                    // The thumbnail is keyed to the work item's image Id.
                    thumbnailItem.ImageEntityId = item.WorkItemId;

                    imageEntity.ThumbnailItems.Add( thumbnailItem );
                    dbContext.Thumbnails.Add(thumbnailItem);
                    imageEntity.HasThumbnail = true;
                    // Only the first successful thumbnail becomes the primary one; later ones in
                    // this or later batches do not replace it.
                    if (string.IsNullOrEmpty( imageEntity.PrimaryThumbnail ))
                    {
                        imageEntity.PrimaryThumbnail = thumbnailItem.FileName;
                    }
                }

                // Use dimensions if we actually know them, and they aren't already set
                if (item.OriginalImage_Width > 0 && item.OriginalImage_Height > 0 && imageEntity.Width == 0 && imageEntity.Height == 0)
                {
                    imageEntity.Width = item.OriginalImage_Width;
                    imageEntity.Height = item.OriginalImage_Height;
                    imageEntity.TotalPixels = imageEntity.Width * imageEntity.Height;
                }

                // Add processing note
                imageEntity.DebugNotes += "ThumbnailCreationResult ";

                // 3. Add ImageProcessingServiceResult
                dbContext.ImageProcessingServiceResults.Add( serviceResult );
                // Failed results are added here as well, so each result with a found image gets a
                // service record and counts toward the return value.
                processedResults.Add(item);
            }

            // 4. Save changes
            if (processedResults.Count > 0)
            {
                // Timing runs only when diagnostics are enabled; saving 50 results in 500 ms logs
                // 10.0 ms per item.
                bool enableDiagnostics = _liveGallerySettings?.EnableProcessingDiagnostics ?? false;
                Stopwatch? sw = enableDiagnostics ? Stopwatch.StartNew() : null;

                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                if (enableDiagnostics && sw != null)
                {
                    sw.Stop();
                    _liveGalleryLogger?.LogInformation(
                        $"[{nameof( DatabaseService )}] {nameof( HandleThumbnailCreationResultAsync )}: Saved {processedResults.Count} results in {sw.ElapsedMilliseconds}ms ({( double )sw.ElapsedMilliseconds / processedResults.Count:F1}ms per item)",
                        nameof( HandleThumbnailCreationResultAsync ) );
                }
            }

            // The value returned counts the processed results, not the rows written.
            savedCount = processedResults.Count;
            }

            return savedCount;
        }

        /// <summary>
        /// Persists a batch of face identity resolution results to the database.
        /// </summary>
        /// <param name="faceIdentityResolutionResults">The face identity resolution results to persist.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Number of results successfully persisted.</returns>	
        public async Task<int> HandleFaceIdentityResolutionResultAsync( List<FaceIdentityResolutionResult> faceIdentityResolutionResults, CancellationToken cancellationToken )
        {
            ArgumentNullException.ThrowIfNull( faceIdentityResolutionResults );
            if (faceIdentityResolutionResults.Count == 0)
                return 0;

            // Null results are dropped before the count is taken and the helper is called.
            var processedResults = faceIdentityResolutionResults
                .Where( result => result != null )
                .Cast<IPhotoProcessingResult>()
                .ToList();

            if (processedResults.Count == 0)
                return 0;

            await AddImageProcessingServiceResultToEntityAsync( processedResults, "FaceIdentityResolutionService", cancellationToken ).ConfigureAwait(false);

            // Returns the number of non-null results that were passed to the helper.
            return processedResults.Count;
        }
    }
}
