/*
 * Queries WMI's Win32_VideoController class to list display adapters, and narrows them to adapters
 * judged usable for DirectML by matching text in each one's name, PnP device ID and video
 * processor. Probe combines that list with whether ONNX Runtime reports the DirectML provider.
 * When GPU work is requested and the probe model file exists, it also tries to open an
 * InferenceSession on DirectML, and only a successful open makes DirectML the reported active
 * provider. A failed WMI query yields an empty list instead of an exception.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SyreTo.Core.Models;

/// <summary>
/// Classifies Windows graphics adapters for operational monitoring.
/// </summary>
[SupportedOSPlatform("windows")]
public static class InferenceHardwareProbe
{
    /// <summary>
    /// Returns all OS-enumerated Windows display adapters (Get-CimInstance Win32_VideoController) including virtual and remote displays, not only DML-capable rows.
    /// </summary>
    public static IReadOnlyList<string> GetAllDisplayAdapterNames()
    {
        // Any WMI error is swallowed, so an empty result covers both a machine with no adapters
        // and a query that failed.
        try
        {
            using ManagementObjectSearcher searcher =
                new("SELECT Name FROM Win32_VideoController");

            // Null or blank names are dropped, and names that differ only in case collapse into
            // one entry.
            return searcher.Get()
                .Cast<ManagementObject>()
                .Select(controller => controller["Name"]?.ToString())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns GPU names compatible with DML helper selection.
    /// Excludes virtual/remote and indirect display adapters.
    /// </summary>
    public static IReadOnlyList<InferenceHardwareStatus.GpuDevice> GetCompatibleGpuDevices() =>
        TryGetGpuDevices();

    /// <summary>
    /// Creates a lightweight snapshot indicating whether GPU execution is currently appropriate.
    /// </summary>
    public static InferenceHardwareStatus Probe(bool preferGpu, string probeModelPath) =>
        Probe(preferGpu ? OnnxProcessingMode.Gpu : OnnxProcessingMode.Cpu, probeModelPath);

    /// <summary>
    /// Creates a lightweight snapshot indicating whether GPU execution is currently appropriate.
    /// </summary>
    public static InferenceHardwareStatus Probe(
        OnnxProcessingMode processingMode,
        string probeModelPath,
        int gpuDeviceId = 0)
    {
        // CpuAndGpu counts as a GPU request exactly like Gpu.
        bool gpuRequested =
            processingMode == OnnxProcessingMode.Gpu ||
            processingMode == OnnxProcessingMode.CpuAndGpu;
        // This depends only on the ONNX Runtime build that is loaded, not on which adapters WMI
        // found.
        bool providerAvailable = OrtEnv.Instance()
            .GetAvailableProviders()
            .Contains("DmlExecutionProvider", StringComparer.OrdinalIgnoreCase);

        // The adapter list is gathered even in CPU mode, so the status still reports GPUs when
        // none will be used.
        IReadOnlyList<InferenceHardwareStatus.GpuDevice> compatibleGpuDevices = GetCompatibleGpuDevices();

        bool probeSucceeded = false;
        // All three conditions must hold. A missing model file leaves probeSucceeded false, so the
        // active provider falls back to CPU even on a working GPU.
        if ((gpuRequested && providerAvailable) && File.Exists(probeModelPath))
        {
            try
            {
                SessionOptions options = new();
                // gpuDeviceId goes straight to DirectML and is not compared with the indexes in
                // the GpuDevice list.
                options.AppendExecutionProvider_DML(gpuDeviceId);
                using InferenceSession session = new(probeModelPath, options);
                // Opening the session is the whole test. Any exception from the options or the
                // model load is discarded and leaves the flag false, and the session is disposed
                // at once.
                probeSucceeded = true;
            }
            catch
            {
            }
        }

        // For example, Gpu mode with the provider present and the model loading gives
        // DmlExecutionProvider. If any of those is missing, the result is CPUExecutionProvider.
        string activeProvider = gpuRequested && probeSucceeded
            ? "DmlExecutionProvider"
            : "CPUExecutionProvider";

        IReadOnlyList<string> compatibleGpuNames = compatibleGpuDevices
            .Select(device => device.Name)
            .ToList();

        // GpuDeviceName is the first filtered adapter, or null when the filter leaves none.
        return new InferenceHardwareStatus
        {
            DirectMlProviderAvailable = providerAvailable,
            DirectMlProbeSucceeded = probeSucceeded,
            ActiveProvider = activeProvider,
            GpuDeviceName = compatibleGpuNames.FirstOrDefault(),
            GpuDeviceNames = compatibleGpuNames,
            GpuDevices = compatibleGpuDevices
        };
    }

    /// <summary>
    /// Enumerates GPU names compatible with DML helper selection.
    /// Prefers physical adapters and excludes obvious virtual/indirect remote display adapters.
    /// </summary>
    private static IReadOnlyList<InferenceHardwareStatus.GpuDevice> TryGetGpuDevices()
    {
        try
        {
            using ManagementObjectSearcher searcher = new(
                "SELECT Name, PNPDeviceID, AdapterDACType, VideoProcessor FROM Win32_VideoController");

            // Indexes are assigned after filtering and de-duplication, and Distinct keeps first
            // occurrences. For example, names "Remote Display Adapter", "GPU A", "gpu a", "GPU B"
            // give (0, "GPU A") and (1, "GPU B").
            return searcher.Get()
                .Cast<ManagementObject>()
                .Select(controller => new
                {
                    Name = controller["Name"]?.ToString(),
                    PnpDeviceId = controller["PNPDeviceID"]?.ToString(),
                    AdapterType = controller["AdapterDACType"]?.ToString(),
                    VideoProcessor = controller["VideoProcessor"]?.ToString()
                })
                .Where(controller => !string.IsNullOrWhiteSpace(controller.Name))
                .Where(controller => !IsVirtualDisplayAdapter(controller.Name!, controller.PnpDeviceId, controller.VideoProcessor))
                .Select(controller => controller.Name!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select((name, index) => new InferenceHardwareStatus.GpuDevice(index, name))
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Detects OS virtual/indirect display adapters that are not usable for DML inference.
    /// </summary>
    private static bool IsVirtualDisplayAdapter(string name, string? pnpDeviceId, string? videoProcessor)
    {
        // A null PnP ID or video processor becomes empty, which matches none of the checks below,
        // so missing data never marks an adapter as virtual.
        string normalizedName = name.Trim();
        string normalizedPnpDeviceId = pnpDeviceId?.Trim() ?? string.Empty;
        string normalizedVideoProcessor = videoProcessor?.Trim() ?? string.Empty;

        string[] virtualNameFragments =
        [
            "IDDCX",
            "Indirect Display",
            "Virtual",
            "Remote Display",
            "RDP",
            "Miracast"
        ];

        // Each fragment is a case-insensitive substring match, so "RDP" or "Virtual" anywhere in
        // the name excludes the adapter.
        if (virtualNameFragments.Any(fragment =>
                normalizedName.Contains(fragment, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // A ROOT\ prefix marks a root-enumerated device, one the PnP manager did not find on a
        // hardware bus.
        if (normalizedPnpDeviceId.StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase) ||
            normalizedPnpDeviceId.Contains("DISPLAY\\", StringComparison.OrdinalIgnoreCase) ||
            normalizedPnpDeviceId.Contains("RDP", StringComparison.OrdinalIgnoreCase) ||
            normalizedPnpDeviceId.Contains("IDDCX", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The video processor is checked only when the name and PnP ID checks have both passed.
        if (normalizedVideoProcessor.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ||
            normalizedVideoProcessor.Contains("Indirect", StringComparison.OrdinalIgnoreCase) ||
            normalizedVideoProcessor.Contains("Remote", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
