using SyreTo.Core.Models;
using Microsoft.ML.OnnxRuntime;

namespace SyreTo.Core.Services.MachineLearning.Infrastructure;

/// <summary>
/// Shared session-options builder to ensure Cpu/Gpu/CpuAndGpu semantics remain consistent
/// across ONNX pipelines.
/// </summary>
internal static class OnnxSessionFactory
{
    /// <summary>
    /// CpuAndGpu is built exactly like Gpu: one DirectML provider on the given device, with ONNX
    /// Runtime's built-in CPU provider covering any unsupported operators.
    /// </summary>
    public static SessionOptions BuildOptions(OnnxProcessingMode processingMode, int gpuDeviceId = 0)
    {
        var useGpu = processingMode == OnnxProcessingMode.Gpu ||
                     processingMode == OnnxProcessingMode.CpuAndGpu;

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

    /// <summary>
    /// Always targets GPU device 0.
    /// </summary>
    public static SessionOptions BuildOptions(bool preferGpu)
        => BuildOptions(preferGpu ? OnnxProcessingMode.Gpu : OnnxProcessingMode.Cpu);
}
