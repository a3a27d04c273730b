/*
 * Holds what the inference-hardware probe found, as plain settable properties; nothing in this
 * class runs the probe.
 */
namespace SyreTo.Core.Models;

/// <summary>What the last inference-hardware probe found (runtime only, not saved).</summary>
public class InferenceHardwareStatus
{
    public sealed record GpuDevice(int Index, string Name);

    public bool DirectMlProviderAvailable { get; set; }

    public bool DirectMlProbeSucceeded { get; set; }

    /// <summary>
    /// Starts as the CPU provider name, so it reads as CPU until something sets it.
    /// </summary>
    public string ActiveProvider { get; set; } = "CPUExecutionProvider";

    public string? GpuDeviceName { get; set; }

    public IReadOnlyList<string> GpuDeviceNames { get; set; } = [];

    public IReadOnlyList<GpuDevice> GpuDevices { get; set; } = [];
}
