using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion;
using SyreTo.Core.Services.Ingestion.Base;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using System.Linq.Expressions;
using System.Threading.Channels;

namespace SyreTo.Core.Services.Ingestion
{
    /// <summary>
    /// Service that checks whether thumbnails are missing for image entities and 
    /// enqueues MissingThumbnailResult objects into the outbound writer when the thumbnail is missing.
    /// </summary>
    public sealed class MissingThumbnailService : PhotoProcessingServiceBase
    {
        /// <inheritdoc />
        public override Expression<Func<ImageEntity, bool>> WorkFilterPredicate =>
            image => image.ImageProcessingServiceResults == null ||
                     !image.ImageProcessingServiceResults
                           .Any(result => result.ImageProcessingService != null && result.ImageProcessingService.ServiceName == "MissingThumbnailService");

        /// <inheritdoc />
        public override IPhotoProcessingResult ProcessPhoto(string filename)
        {
            // Success is true only when the file is missing, the same meaning ProcessWorkItemAsync
            // gives it. WorkItemId is -1 because only a filename is passed in and there is no
            // entity id.
            bool thumbnailMissing = IsThumbnailMissing(filename);
            var result = new MissingThumbnailResult
            {
                Success = true,
                WorkItemId = -1,
                FullPath = filename
            };

            // An existing file yields Success = false, so StartWorkAsync would drop this result.
            if (!thumbnailMissing)
            {
                result.Success = false;
            }
            return result;
        }

        /// <inheritdoc />
        public override async Task StartWorkAsync(
            ChannelReader<IPhotoProcessingRequest> inboundReader,
            ChannelWriter<IPhotoProcessingResult> outboundWriter,
            CancellationToken cancellationToken)
        {
            // The loop ends when the inbound channel is completed. Cancellation while waiting for
            // the next request propagates out of this method, because the try below covers only
            // the loop body.
            await foreach (var request in inboundReader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    var resultBase = await ProcessWorkItemAsync(request.WorkItem, cancellationToken).ConfigureAwait(false);

                    // Only emit MissingThumbnailResult objects for image entities that are missing thumbnails.
                    if (resultBase is null)
                    {
                        continue;
                    }

                    // A result of another type throws InvalidCastException here. The general catch
                    // swallows it, so that request is dropped without output.
                    var result = (MissingThumbnailResult)resultBase;
                    if (result == null)
                    {
                        continue;
                    }

                    // Success is false when the file exists. Only entities whose file is missing
                    // move on.
                    if (!result.Success)
                    {
                        continue;
                    }

                    // Sequential awaits keep outbound results in the same order as inbound
                    // requests.
                    await outboundWriter.WriteAsync(result, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop, while every other per-item failure is swallowed
                    // and reading continues.
                    break;
                }
                catch (Exception)
                {
                    // Swallow exceptions to keep the service running.
                }
            }
        }

        /// <inheritdoc />
        protected override Task<IPhotoProcessingResult> ProcessWorkItemAsync(ImageEntity workItem, CancellationToken cancellationToken)
        {
            bool thumbnailMissing = IsThumbnailMissing(workItem.FullPath);
            // Success reflects whether the thumbnail is missing; StartWorkAsync skips results with Success == false.
            var result = new MissingThumbnailResult
            {
                WorkItemId = workItem.Id,
                FullPath = workItem.FullPath,
                Success = thumbnailMissing
            };

            return Task.FromResult<IPhotoProcessingResult>(result);
        }

        /// <summary>
        /// Determines whether the thumbnail for the specified path is missing.
        /// Returns true when the path is empty or the file does not exist on disk.
        /// </summary>
        private bool IsThumbnailMissing(string thumbnailPath)
        {
            // Null, empty or whitespace paths count as missing, so such entities are emitted
            // rather than dropped.
            if (string.IsNullOrWhiteSpace(thumbnailPath))
            {
                return true;
            }

            try
            {
                return !File.Exists(thumbnailPath);
            }
            catch
            {
                // If file system access fails for any reason, treat the thumbnail as missing.
                return true;
            }
        }
    }
}
