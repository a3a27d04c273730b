/*
 * Runs the ONNX face pipeline over one image list twice, CPU first and then GPU through DirectML,
 * and returns a plain-text report. Run plugs the real per-mode runner into RunCore, and
 * RunWithCustomModeRunner lets a caller supply the per-mode function instead. RunCore fixes the
 * pass order, formats each result and ends with a relative speed line. Each RunMode call builds
 * its own session options and pipeline and counts per-image outcomes. A COM exception in the GPU
 * pass triggers a CPU retry that is still reported as the GPU pass.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.MachineLearning.FaceRecognition;
using Microsoft.ML.OnnxRuntime;

namespace SyreTo.Core.Services.MachineLearning.Infrastructure;

/// <summary>
/// Single-pass CPU vs GPU (DirectML) benchmark for the ONNX face-detection-recognition pipeline.
/// Each pass gets its own SessionOptions and disposes its session independently — model weights
/// are loaded fresh per pass, so GPU and CPU runs cannot interfere with each other.
/// </summary>
public static class OnnxBenchmarkRunner
{
    public enum BenchmarkMode
    {
        Cpu,
        GpuOnly,
    }

    /// <summary>
    /// Failed counts images whose call threw, or every image when the pipeline could not be built.
    /// Succeeded counts only non-null results, so an image that returns null lands in neither
    /// count.
    /// </summary>
    public sealed record BenchmarkModeResult(
        BenchmarkMode Mode,
        long TotalMilliseconds,
        int Succeeded,
        int Failed,
        bool InitializationFailed,
        string? InitializationError);

    public static string Run(
        IReadOnlyList<string> imagePaths,
        string detectionModelPath,
        string recognitionModelPath,
        int gpuDeviceId,
        ILiveGalleryLogger logger,
        CancellationToken cancellationToken)
    {
        // Model paths are checked inside RunMode before its try block, so a blank path throws out
        // of the CPU pass and no report is returned.
        return RunCore(
            imagePaths,
            mode => RunMode(mode, imagePaths, detectionModelPath, recognitionModelPath, gpuDeviceId, cancellationToken, logger),
            logger);
    }

    public static string RunWithCustomModeRunner(
        IReadOnlyList<string> imagePaths,
        Func<BenchmarkMode, BenchmarkModeResult> modeRunner,
        ILiveGalleryLogger logger)
    {
        ArgumentNullException.ThrowIfNull(modeRunner);
        // Any mode-to-result function can be passed, so the report can be assembled without
        // loading a model. The same two-pass order applies.
        return RunCore(imagePaths, modeRunner, logger);
    }

    private static string RunCore(
        IReadOnlyList<string> imagePaths,
        Func<BenchmarkMode, BenchmarkModeResult> modeRunner,
        ILiveGalleryLogger logger)
    {
        ArgumentNullException.ThrowIfNull(imagePaths);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(modeRunner);

        // Covers both passes plus report formatting, so it is at least the sum of the two pass
        // runtimes.
        var overallStopwatch = Stopwatch.StartNew();
        var outputBuilder = new StringBuilder(2048);

        outputBuilder.AppendLine($"ONNX benchmark started at {DateTime.Now:HH:mm:ss}");
        outputBuilder.AppendLine($"Images selected: {imagePaths.Count}");
        outputBuilder.AppendLine();

        // The CPU pass runs first and serves as the baseline that the GPU runtime is compared
        // against.
        var cpuResult = modeRunner(BenchmarkMode.Cpu);
        AppendModeResult(outputBuilder, cpuResult);
        outputBuilder.AppendLine();

        // This runs even if the CPU pass reported an initialization failure. Both results are
        // always printed.
        var gpuOnlyResult = modeRunner(BenchmarkMode.GpuOnly);
        AppendModeResult(outputBuilder, gpuOnlyResult);
        outputBuilder.AppendLine();

        AppendRelativeSpeedReport(outputBuilder, cpuResult, gpuOnlyResult);

        overallStopwatch.Stop();
        outputBuilder.AppendLine($"Total benchmark runtime: {overallStopwatch.Elapsed.TotalSeconds:F2}s ({overallStopwatch.ElapsedMilliseconds}ms)");

        return outputBuilder.ToString();
    }

    private static BenchmarkModeResult RunMode(
        BenchmarkMode mode,
        IReadOnlyList<string> imagePaths,
        string detectionModelPath,
        string recognitionModelPath,
        int gpuDeviceId,
        CancellationToken cancellationToken,
        ILiveGalleryLogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(detectionModelPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(recognitionModelPath);

        var runOptions = new FaceEngineRunOptions
        {
            SaveAcceptedCrops = false,
            DetectionScoreThreshold = 0.35f,
            AcceptanceScoreThreshold = 0.40f,
            NmsThreshold = 0.40f,
            MinimumFaceSizePx = 20,
        };

        // Both flags hold only for GpuOnly. A COM exception in the CPU pass skips the fallback
        // catch and is handled by the general catch below.
        var useGpu = mode == BenchmarkMode.GpuOnly;
        var fallbackToCpuOnGpuInitFailure = mode == BenchmarkMode.GpuOnly;
        var effectiveGpuDeviceId = gpuDeviceId;

        // Started before session options and model loading, so TotalMilliseconds includes pipeline
        // construction, not just inference.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var sessionOptions = BuildSessionOptions(useGpu, effectiveGpuDeviceId);
            using var pipeline = new OnnxFaceEnginePipeline(
                detectionModelPath,
                recognitionModelPath,
                sessionOptions,
                logger);

            int succeeded = 0, failed = 0;
            foreach (var imagePath in imagePaths)
            {
                // Checked before each image. The resulting OperationCanceledException is outside
                // the per-image catch and is excluded by both outer filters, so it leaves the
                // method.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (pipeline.RunSingleImage(imagePath, runOptions, cancellationToken) is not null)
                        succeeded++;
                }
                catch (Exception ex)
                {
                    // A per-image failure is counted and logged but does not stop the pass.
                    failed++;
                    logger.LogWarning(
                        $"[OnnxBenchmarkRunner] Image benchmark failed (mode={mode}, image={imagePath}): {ex.Message}");
                }
            }

            stopwatch.Stop();
            return new BenchmarkModeResult(mode, stopwatch.ElapsedMilliseconds, succeeded, failed, false, null);
        }
        catch (COMException ex) when (fallbackToCpuOnGpuInitFailure)
        {
            // Options are rebuilt without DirectML, and the device id is ignored. The result keeps
            // Mode GpuOnly with InitializationFailed set, so the report shows it under the GPU
            // label with a note.
            logger.LogWarning($"[OnnxBenchmarkRunner] GPU init COM exception in {mode}; falling back to CPU benchmark pass. {ex.Message}");
            try
            {
                var cpuSessionOptions = BuildSessionOptions(false, 0);
                using var fallbackPipeline = new OnnxFaceEnginePipeline(
                    detectionModelPath,
                    recognitionModelPath,
                    cpuSessionOptions,
                    logger);

                int fallbackSucceeded = 0, fallbackFailed = 0;
                foreach (var imagePath in imagePaths)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        if (fallbackPipeline.RunSingleImage(imagePath, runOptions, cancellationToken) is not null)
                            fallbackSucceeded++;
                    }
                    catch (Exception fallbackEx)
                    {
                        fallbackFailed++;
                        logger.LogWarning(
                            $"[OnnxBenchmarkRunner] CPU fallback image benchmark failed (mode={mode}, image={imagePath}): {fallbackEx.Message}");
                    }
                }

                // The stopwatch was never restarted, so this time also includes the failed GPU
                // attempt before the COM exception.
                stopwatch.Stop();
                return new BenchmarkModeResult(
                    mode,
                    stopwatch.ElapsedMilliseconds,
                    fallbackSucceeded,
                    fallbackFailed,
                    true,
                    "GPU init failed with COM exception; ran CPU fallback");
            }
            catch (Exception fallbackEx) when (fallbackEx is not OperationCanceledException)
            {
                // The CPU fallback itself could not be built or failed outside the per-image
                // catch. Every image is reported as failed, and the exception message becomes the
                // note.
                stopwatch.Stop();
                return new BenchmarkModeResult(
                    mode,
                    stopwatch.ElapsedMilliseconds,
                    0,
                    imagePaths.Count,
                    true,
                    fallbackEx.Message);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            stopwatch.Stop();
            logger.LogWarning($"[OnnxBenchmarkRunner] Pipeline init failed (mode={mode}, device={gpuDeviceId}): {ex.Message}");
            // A pipeline that cannot be built yields zero successes and all images failed.
            // Cancellation is excluded by the filter and propagates instead.
            return new BenchmarkModeResult(mode, stopwatch.ElapsedMilliseconds, 0, imagePaths.Count, true, ex.Message);
        }
    }

    private static void AppendModeResult(StringBuilder outputBuilder, BenchmarkModeResult result)
    {
        // The default arm keeps the label readable if more enum values are added.
        var modeLabel = result.Mode switch
        {
            BenchmarkMode.Cpu => "CPU only",
            BenchmarkMode.GpuOnly => "GPU only",
            _ => result.Mode.ToString(),
        };

        outputBuilder.AppendLine($"{modeLabel} pass:");
        outputBuilder.AppendLine($"  runtime={result.TotalMilliseconds}ms, succeeded={result.Succeeded}, failed={result.Failed}");

        // The note appears only for a failed initialization with a non-blank message. This covers
        // the GPU fallback case, whose pass counts may still be non-zero.
        if (result.InitializationFailed && !string.IsNullOrWhiteSpace(result.InitializationError))
        {
            outputBuilder.AppendLine($"  note={result.InitializationError}");
        }
    }

    private static void AppendRelativeSpeedReport(
        StringBuilder outputBuilder,
        BenchmarkModeResult cpuResult,
        BenchmarkModeResult gpuOnlyResult)
    {
        outputBuilder.AppendLine("Relative speed report (lower runtime is faster):");
        outputBuilder.AppendLine($"  CPU only: {cpuResult.TotalMilliseconds}ms");
        outputBuilder.AppendLine($"  GPU only: {gpuOnlyResult.TotalMilliseconds}ms");

        var cpuVsGpu = FormatSpeedup(cpuResult.TotalMilliseconds, gpuOnlyResult.TotalMilliseconds);
        outputBuilder.AppendLine($"  GPU vs CPU: {cpuVsGpu}");
    }

    private static string FormatSpeedup(long baselineMilliseconds, long candidateMilliseconds)
    {
        // A zero runtime would divide by zero or give an infinite ratio. Zero happens when a pass
        // finishes within a millisecond, for example with an empty image list.
        if (baselineMilliseconds <= 0 || candidateMilliseconds <= 0)
        {
            return "n/a";
        }

        // Example: CPU 3000ms and GPU 1200ms give 2.50, printed as "2.50x faster". With GPU 4000ms
        // the ratio is 0.75, inverted to 1.33 and printed as "1.33x slower".
        var speedup = (double)baselineMilliseconds / candidateMilliseconds;
        if (speedup >= 1.0)
        {
            return $"{speedup:F2}x faster";
        }

        var slowerFactor = 1.0 / speedup;
        return $"{slowerFactor:F2}x slower";
    }

    private static SessionOptions BuildSessionOptions(bool useGpu, int gpuDeviceId)
    {
        // For CPU the options are returned unchanged. For GPU they match
        // OnnxSessionFactory.BuildOptions in Gpu mode, with DirectML bound to the given adapter
        // index.
        var sessionOptions = new SessionOptions();
        if (useGpu)
        {
            // Memory pattern reuse is disabled for DirectML.
            sessionOptions.EnableMemoryPattern = false;
            // DirectML requires sequential execution.
            sessionOptions.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
            sessionOptions.AppendExecutionProvider_DML(gpuDeviceId);
        }

        return sessionOptions;
    }
}
