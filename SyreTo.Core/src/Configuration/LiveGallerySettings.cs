using System.Diagnostics;
using System.IO;
using System.Text.Json.Serialization;
using SyreTo.Core.Models;

namespace SyreTo.Core.Configuration;

/// <summary>
/// Settings object; properties marked JsonIgnore are runtime-only and are not saved with the rest.
/// </summary>
public class LiveGallerySettings : ILiveGallerySettings
{
    private DiagnosticLogLevel diagnosticLogging = DiagnosticLogLevel.None;

    private string liveGalleryRoot = string.Empty;

    /// <summary>
    /// Only the root directory is checked; every derived folder comes from it.
    /// </summary>
    public bool IsValid
    {
        get
        {
            var valid = true;

            if (string.IsNullOrWhiteSpace(Directory_LiveGalleryRoot))
            {
                valid = false;
            }

            return valid;
        }
    }

    [JsonIgnore] public bool StartProcessingImages { get; set; } = false;

    public bool CheckForUpdatesOnStartup { get; set; } = false;

    public bool ProcessOnStartup { get; set; } = false;

    public bool HasCompletedFirstRunOnboarding { get; set; } = false;

    /// <summary>
    /// Setting the root rewrites all four derived folders, so those folders are only ever set
    /// through this setter.
    /// </summary>
    public string Directory_LiveGalleryRoot
    {
        get => liveGalleryRoot;
        set
        {
            // An empty root gives relative folder names like "Data", resolved against the current
            // directory.
            liveGalleryRoot = value;
            Directory_Thumbnails = Path.Combine(liveGalleryRoot, "Thumbnails");
            Directory_CroppedFaces = Path.Combine(liveGalleryRoot, "CroppedFaces");
            Directory_Data = Path.Combine(liveGalleryRoot, "Data");
            Directory_Logs = Path.Combine(liveGalleryRoot, "Logs");
        }
    }

    /// <summary>
    /// Null until the root is set, which is why the service configuration falls back with the
    /// null-coalescing operator.
    /// </summary>
    [JsonIgnore]
    public string Directory_Logs { get; private set; }

    [JsonIgnore]
    public string Directory_Thumbnails { get; private set; }

    [JsonIgnore]
    public string Directory_CroppedFaces { get; private set; }

    [JsonIgnore]
    public string Directory_Data { get; private set; }

    [JsonIgnore]
    public bool EnableDebugLogging { get; set; }

    public bool ForceUserFacingExceptionHandler { get; set; } = false;

    /// <summary>
    /// Gets or sets detailed runtime diagnostics verbosity.
    /// Default is disabled; when a debugger is attached, always enabled.
    /// </summary>
    public DiagnosticLogLevel DiagnosticLogging
    {
        // An attached debugger forces verbose output regardless of the stored value, though the
        // stored value is kept.
        get => Debugger.IsAttached ? DiagnosticLogLevel.Verbose : diagnosticLogging;
        set => diagnosticLogging = value;
    }

    /// <summary>
    /// Both diagnostics flags turn on at Detailed or above, so Verbose enables them too.
    /// </summary>
    [JsonIgnore] public bool EnableGalleryLoadDiagnostics => DiagnosticLogging >= DiagnosticLogLevel.Detailed;
    [JsonIgnore] public bool EnableProcessingDiagnostics => DiagnosticLogging >= DiagnosticLogLevel.Detailed;
    public bool EnableGallerySqlQueryLogging { get; set; } = false;
    [JsonIgnore] public bool UnitTestMode { get; set; } = false;

    [JsonIgnore] public string FaceModelsPath { get; set; }
    [JsonIgnore] public float FaceDetectionConfidenceThreshold { get; set; }
    [JsonIgnore] public bool UseOriginalImageForFaceDetection { get; set; } = false;

    /// <summary>
    /// Preferred ONNX Runtime providers for ArcFace recognition, RetinaFace detection, and representative warmup.
    /// Defaults to CPU to preserve existing production behavior.
    /// </summary>
    public OnnxProcessingMode OnnxProcessingMode { get; set; } = OnnxProcessingMode.Cpu;

    /// <summary>
    /// DirectML adapter index when GPU or CpuAndGpu mode is selected.
    /// </summary>
    public int OnnxGpuDeviceId { get; set; }

    /// <summary>
    /// Compatibility shim for settings saved before <see cref="OnnxProcessingMode"/> was introduced.
    /// </summary>
    [JsonIgnore]
    public bool FaceRecognitionPreferGpu
    {
        // CpuAndGpu counts as GPU here, but writing true always stores Gpu, so a round trip can
        // turn CpuAndGpu into Gpu.
        get => OnnxProcessingMode is OnnxProcessingMode.Gpu or OnnxProcessingMode.CpuAndGpu;
        set => OnnxProcessingMode = value ? OnnxProcessingMode.Gpu : OnnxProcessingMode.Cpu;
    }

    [JsonIgnore]
    public InferenceHardwareStatus InferenceHardwareStatus { get; set; }

    public UiSettings Ui { get; set; } = new();
    [JsonIgnore] public GalleryTuningConfiguration GalleryTuning { get; set; } = new();
    [JsonIgnore] public bool IsMultiThreaded { get; set; } = true;
    [JsonIgnore] public bool PurgeCache { get; set; } = true;

    public bool ContinueRunningAfterClose { get; set; } = true;

    /// <summary>Decode/thumbnail/face pipeline worker count and CPU inference concurrency.</summary>
    public ProcessingPriority BackgroundProcessingPriority { get; set; } = ProcessingPriority.Medium;

    /// <summary>Enables face detection and <see cref="FaceService"/> during live gallery background work.</summary>
    public bool EnableFacialRecognition { get; set; } = true;

    /// <summary>
    /// Default pattern matches every file with a dot; filtering by image type is left to other
    /// code.
    /// </summary>
    [JsonIgnore] public string SearchPattern { get; set; } = "*.*";

    /// <remarks>
    /// WARNING: <c>true</c> tears down background services when the root gallery loader finishes — including LiveGalleryEx/MLGallery viewer loaders. Viewer galleries need <c>false</c> and run for the session lifetime.
    /// </remarks>
    [JsonIgnore] public bool ReturnOnceAllServicesHaveCompleted { get; set; } = true;

    /// <summary>Concurrent detect+extract workers (default: 2).</summary>
    [JsonIgnore] public int FaceDetectionWorkerCount { get; set; } = 2;

    /// <summary>Cosine distance for density-based grouping (0–1 scale).</summary>
    [JsonIgnore] public double FaceClusteringDistanceThreshold { get; set; } = 0.35;

    /// <summary>Competitive identity matching threshold (nearest-person and vs-unknown gap), on the range 0-1.</summary>
    public double FaceIdentityMatchingThreshold { get; set; } = 1.0;

    /// <summary>Larger images are downsampled to this width before detection (default: 1200).</summary>
    [JsonIgnore] public int FaceDetectionInputWidth { get; set; } = 1200;

    /// <summary>Minimum face size in pixels to accept (default: 12).</summary>
    [JsonIgnore] public int FaceDetectionMinFaceSizePx { get; set; } = 12;
    /// <summary>
    /// Thumbnail longest side in pixels; this value is saved with the settings.
    /// </summary>
    public int ThumbnailMaxSize { get; set; } = 320;

    public sealed class UiSettings
    {
        public bool UseCompactScrollBar { get; set; } = false;
        public bool UseTransparencyEffects { get; set; } = true;
        public bool UseAnimations { get; set; } = true;
        public bool HideViewerControlsWhenIdle { get; set; } = true;
    }
}
