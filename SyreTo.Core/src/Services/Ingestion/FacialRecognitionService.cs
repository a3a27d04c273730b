/*
 * Runs face detection and embedding on images and turns each one into a single
 * FacialRecognitionResult that the repository stores. There are two ways in. ProcessPhoto takes a
 * bare file path, and DoWorkAsync or ProcessWorkItemAsync take database work items chosen by
 * WorkFilterPredicate. Both end in Detect, which reads the one pipeline shared through a lazy
 * field and maps the pipeline's accepted detections into FaceRegion objects. A batch's results are
 * saved together after its loop ends. Once an image has a successful row for this stage, the work
 * filter stops selecting it.
 */
using System.Linq.Expressions;
using SyreTo.Core.Configuration;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator;
using SyreTo.Core.Services.MachineLearning.FaceRecognition;
using SyreTo.Core.Services.MachineLearning.Infrastructure;

namespace SyreTo.Core.Services.Ingestion;

/// <summary>
/// Face stage: SCRFD detection, alignment and ArcFace embedding (OnnxFaceEnginePipeline) for each
/// valid image, one FaceRegion per accepted face. The models are det_500m.onnx and w600k_r50.onnx
/// in LiveGallerySettings.FaceModelsPath, loaded on first use; when they cannot be loaded every
/// image gets a failed result, so it is not retried this session (the orchestrator queues an image
/// once per run) and identity resolution skips it; a later run tries it again.
/// </summary>
public sealed class FacialRecognitionService : PhotoProcessingServiceBase, IPhotoProcessingService
{
    /// <summary>
    /// LoadPipeline joins both file names to FaceModelsPath, and both files must exist before it
    /// builds a pipeline.
    /// </summary>
    public const string DetectionModelFileName = "det_500m.onnx";
    public const string RecognitionModelFileName = "w600k_r50.onnx";

    /// <summary>
    /// Holds the loaded pipeline, or null when the models are missing or failed to load. Lazy keeps
    /// that null, so the files are not looked for again while this instance lives.
    /// </summary>
    private readonly Lazy<OnnxFaceEnginePipeline?> _pipeline;

    public FacialRecognitionService(
        IImageRepository imageRepository,
        LiveGallerySettings settings,
        ILiveGalleryLogger logger,
        CancellationToken cancellationToken)
        : base(imageRepository, settings, logger, cancellationToken)
    {
        // ExecutionAndPublication runs LoadPipeline at most once, even when several stage workers
        // reach Detect at the same moment.
        _pipeline = new Lazy<OnnxFaceEnginePipeline?>(LoadPipeline, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Valid images (metadata read) with no successful result from this stage yet.</summary>
    public override Expression<Func<ImageEntity, bool>> WorkFilterPredicate =>
        image =>
            image.IsValidImage == true &&
            !image.ImageProcessingServiceResults.Any(result =>
                result.ImageProcessingService != null &&
                result.ImageProcessingService.ServiceName == nameof(FacialRecognitionService) &&
                result.Success);

    /// <summary>
    /// Makes the orchestrator load ThumbnailItems with each queued image, which
    /// GetDetectionImagePath needs to find a thumbnail.
    /// </summary>
    public override bool RequiresThumbnailItems => true;

    /// <summary>
    /// The same path is used for detection and source, so no thumbnail is involved, and the result
    /// carries no work item id.
    /// </summary>
    public override IPhotoProcessingResult ProcessPhoto(string filename) => Detect(filename, filename);

    /// <summary>
    /// Handles items one at a time and saves the whole batch only after the loop.
    /// </summary>
    public override async Task<IEnumerable<IPhotoProcessingResult>> DoWorkAsync(List<ImageEntity> workItems)
    {
        var results = new List<IPhotoProcessingResult>();
        foreach (var workItem in workItems)
        {
            // Breaks instead of throwing, so results already gathered are still saved below.
            if (CancellationToken.IsCancellationRequested)
                break;
            var result = await ProcessWorkItemAsync(workItem, CancellationToken).ConfigureAwait(false);
            result.StopProcessingTimer();
            results.Add(result);
        }
        // Uses CancellationToken.None so that a cancelled run still stores the faces it has
        // finished.
        await SaveResultsAsync(results, CancellationToken.None).ConfigureAwait(false);
        return results;
    }

    protected override Task SaveResultsAsync(List<IPhotoProcessingResult> results, CancellationToken cancellationToken)
    {
        // Keeps only face results. An empty batch, for example one cancelled before its first
        // item, makes no repository call.
        var faceResults = results.OfType<FacialRecognitionResult>().ToList();
        return faceResults.Count == 0
            ? Task.CompletedTask
            : _imageRepository.HandleFacialRecognitionResultAsync(faceResults, cancellationToken);
    }

    /// <summary>
    /// The work is synchronous and is wrapped in a finished ValueTask. A pending cancellation
    /// throws before any model work starts.
    /// </summary>
    protected override ValueTask<IPhotoProcessingResult> ProcessWorkItemAsync(ImageEntity workItem, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = Detect(GetDetectionImagePath(workItem), workItem.FullPath, cancellationToken);
        // The result carries the image's id and its source folder id from the work item.
        result.WorkItemId = workItem.Id;
        result.MediaSourceDirectoryEntityId = workItem.MediaSourceDirectoryEntityId;
        return ValueTask.FromResult<IPhotoProcessingResult>(result);
    }

    /// <summary>
    /// Detection runs on the largest generated thumbnail unless UseOriginalImageForFaceDetection
    /// is set or no thumbnail file exists; alignment and embedding always use the original.
    /// </summary>
    private string GetDetectionImagePath(ImageEntity workItem)
    {
        if (LiveGallerySettings.UseOriginalImageForFaceDetection)
            return workItem.FullPath;

        // Skips EXIF thumbnails and entries with no file name, then tries the widest first and
        // takes the first file that exists on disk. With widths 1600 and 400, where the 1600 file
        // is gone, the 400 one is used. A null thumbnails directory leaves just the file name,
        // which resolves against the working directory.
        var thumbnail = workItem.ThumbnailItems?
            .Where(t => !t.IsExif && !string.IsNullOrEmpty(t.FileName))
            .OrderByDescending(t => t.Width)
            .Select(t => Path.Combine(LiveGallerySettings.Directory_Thumbnails ?? string.Empty, t.FileName))
            .FirstOrDefault(File.Exists);
        // Falls back to the original when ThumbnailItems is null or no candidate file exists.
        return thumbnail ?? workItem.FullPath;
    }

    private FacialRecognitionResult Detect(string detectionImagePath, string sourceImagePath, CancellationToken cancellationToken = default)
    {
        var result = new FacialRecognitionResult();
        // The first access runs LoadPipeline.
        var pipeline = _pipeline.Value;
        // With no pipeline, the result stays unsuccessful and has no exception attached.
        if (pipeline == null)
        {
            result.Notes = "Face models not available.";
            return result;
        }

        try
        {
            // Accepted crops are written only when a cropped-faces directory is configured.
            var options = new FaceEngineRunOptions
            {
                MinimumFaceSizePx = LiveGallerySettings.FaceDetectionMinFaceSizePx,
                SaveAcceptedCrops = !string.IsNullOrWhiteSpace(LiveGallerySettings.Directory_CroppedFaces),
                AcceptedCropsOutputDirectory = LiveGallerySettings.Directory_CroppedFaces ?? string.Empty
            };
            // A threshold of zero or less leaves the pipeline's own default score threshold in
            // place.
            if (LiveGallerySettings.FaceDetectionConfidenceThreshold > 0)
                options.DetectionScoreThreshold = LiveGallerySettings.FaceDetectionConfidenceThreshold;

            var run = pipeline.RunSingleImage(detectionImagePath, sourceImagePath, options, cancellationToken);
            // Only accepted detections become regions, using their clamped bounds. An empty crop
            // path is stored as null. An image with no accepted faces still succeeds, with an
            // empty list.
            result.Faces = run.Detections
                .Where(d => d.Accepted)
                .Select(d => new FaceRegion
                {
                    X = d.ClampedBounds.X,
                    Y = d.ClampedBounds.Y,
                    Width = d.ClampedBounds.Width,
                    Height = d.ClampedBounds.Height,
                    Encoding = d.Embedding,
                    CroppedFaceImagePath = string.IsNullOrEmpty(d.CropPath) ? null : d.CropPath
                })
                .ToList();
            // These flags are set only after mapping completes, so an exception above leaves
            // Success false.
            result.Success = true;
            result.IsValidImage = true;
            result.Notes = $"{run.AcceptedCount} of {run.RawDetectedCount} detections accepted.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes up to the caller instead of turning into a failed result.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged, kept on the result and summarised in Notes, and Success
            // stays false.
            Logger.LogWarning($"[{nameof(FacialRecognitionService)}] Face detection failed for {sourceImagePath}: {ex.Message}");
            result.Exception = ex;
            result.Notes = ex.Message;
        }
        return result;
    }

    private OnnxFaceEnginePipeline? LoadPipeline()
    {
        // A null path means both model files are looked up relative to the working directory.
        var modelsPath = LiveGallerySettings.FaceModelsPath ?? string.Empty;
        var detectionModel = Path.Combine(modelsPath, DetectionModelFileName);
        var recognitionModel = Path.Combine(modelsPath, RecognitionModelFileName);
        if (!File.Exists(detectionModel) || !File.Exists(recognitionModel))
        {
            Logger.LogWarning($"[{nameof(FacialRecognitionService)}] Face models not found in '{modelsPath}' ({DetectionModelFileName}, {RecognitionModelFileName}); faces are skipped.");
            return null;
        }

        try
        {
            // Session options come from the configured ONNX processing mode and GPU device id.
            var sessionOptions = OnnxSessionFactory.BuildOptions(LiveGallerySettings.OnnxProcessingMode, LiveGallerySettings.OnnxGpuDeviceId);
            return new OnnxFaceEnginePipeline(detectionModel, recognitionModel, sessionOptions, Logger);
        }
        catch (Exception ex)
        {
            // A load failure returns null, so Detect reports the models as not available.
            Logger.LogError(ex, $"[{nameof(FacialRecognitionService)}] Face models could not be loaded from '{modelsPath}'.");
            return null;
        }
    }
}
