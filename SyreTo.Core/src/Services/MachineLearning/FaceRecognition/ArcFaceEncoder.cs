using System.Buffers;
using System.Runtime.CompilerServices;

using SyreTo.Core.Logging;

using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace SyreTo.Core.Services.MachineLearning.FaceRecognition;

/// <summary>
/// ArcFace (w600k_r50.onnx) embedding encoder.
///
/// Model contract:
///   Input  : [1, 3, 112, 112] FLOAT  — normalised (px - 127.5) / 128
///   Output : [1, 512]          FLOAT  — embedding vector, L2-normalised after inference
///
/// The input buffer is rented from the shared array pool to avoid GC pressure in tight loops.
/// </summary>
public sealed class ArcFaceEncoder : IDisposable
{
    /// <summary>
    /// Encode rejects any chip whose size differs from this, so aligners must emit exactly 112×112.
    /// </summary>
    private const int ChipSize = 112;
    private const int EmbeddingSize = 512;
    /// <summary>
    /// These names must match the model graph. ValidateModelShape checks only the output name and
    /// fails at construction if it is absent.
    /// </summary>
    private const string InputName = "input.1";
    private const string OutputName = "683";

    /// <summary>
    /// Maps byte 0 to about -0.996 and byte 255 to about 0.996. For example, (0 - 127.5) / 128 =
    /// -0.99609375.
    /// </summary>
    private const float Mean = 127.5f;
    private const float Std = 128f;

    private readonly InferenceSession _session;
    private readonly ILiveGalleryLogger _logger;

    public ArcFaceEncoder(string modelPath, SessionOptions options, ILiveGalleryLogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _logger = logger;
        // The session is created before validation, so a mismatched model throws from the
        // constructor. The caller never receives a half-built encoder.
        _session = new InferenceSession(modelPath, options);
        ValidateModelShape();
    }

    /// <summary>
    /// Encodes a pre-aligned 112×112 face chip into a 512D L2-normalised embedding.
    /// </summary>
    public float[] Encode(Image<Rgb24> faceChip)
    {
        ArgumentNullException.ThrowIfNull(faceChip);

        if (faceChip.Width != ChipSize || faceChip.Height != ChipSize)
            throw new ArgumentException(
                $"Face chip must be {ChipSize}×{ChipSize}. Got {faceChip.Width}×{faceChip.Height}.",
                nameof(faceChip));

        // The pool may return a larger array. Only the first 37,632 floats (3 × 112 × 112) are
        // written and wrapped, and the tail is never read.
        const int tensorLen = 1 * 3 * ChipSize * ChipSize; // 37 632
        float[] tensor = ArrayPool<float>.Shared.Rent(tensorLen);

        try
        {
            BuildTensor(faceChip, tensor);

            // The tensor wraps the rented array without copying it. It must not outlive the
            // finally block that returns the array to the pool.
            var inputTensor = new DenseTensor<float>(
                tensor.AsMemory(0, tensorLen),
                stackalloc [] { 1, 3, ChipSize, ChipSize });

            var inputs = new[]
            {
                NamedOnnxValue.CreateFromTensor(InputName, inputTensor)
            };

            using var results = _session.Run(inputs);
            // The output is picked by name, not by position, because the session may expose
            // several outputs. First throws if the name is missing.
            var embeddingTensor = results.First(v => v.Name == OutputName).AsTensor<float>();

            // The values are copied into a fresh array so the result stays valid after the results
            // collection is disposed.
            var output = new float[EmbeddingSize];
            for (int i = 0; i < EmbeddingSize; i++)
                output[i] = embeddingTensor[0, i];

            // L2-normalise: embeddings must have unit norm for cosine distance.
            L2Normalize(output);

            return output;
        }
        finally
        {
            // Runs on both success and exception, so a failed inference never leaks the pooled
            // buffer.
            ArrayPool<float>.Shared.Return(tensor);
        }
    }

    private static void BuildTensor(Image<Rgb24> chip, float[] tensor)
    {
        // ProcessPixelRows gives row spans that are only valid inside this callback, so all reads
        // happen here.
        chip.ProcessPixelRows(accessor =>
        {
            // Layout: [CHW] — channel-first, matching ONNX model expectation.
            // Channel index 0 = R, 1 = G, 2 = B.
            for (int y = 0; y < ChipSize; y++)
            {
                // Slicing to ChipSize bounds the row span to the chip width.
                var row = accessor.GetRowSpan(y).Slice(0, ChipSize);
                // Plane offsets are c × 12,544 + y × 112. For example, pixel (x=3, y=2) in plane 1
                // sits at 12,544 + 224 + 3 = 12,771.
                int bBase = 0 * ChipSize * ChipSize + y * ChipSize; // channel 0 (from R)
                int gBase = 1 * ChipSize * ChipSize + y * ChipSize; // G channel
                int rBase = 2 * ChipSize * ChipSize + y * ChipSize; // channel 2 (from B)

                for (int x = 0; x < ChipSize; x++)
                {
                    ref readonly Rgb24 px = ref row[x];

                    // Each plane receives the channel written on its line: R goes to plane 0, G to
                    // plane 1, and B to plane 2.
                    tensor[bBase + x] = (px.R - Mean) / Std;
                    tensor[gBase + x] = (px.G - Mean) / Std;
                    tensor[rBase + x] = (px.B - Mean) / Std;
                }
            }
        });
    }

    /// <summary>
    /// Divides the embedding by its L2 norm so all output vectors have unit length.
    /// Guards against division by zero on a degenerate (blank) input chip.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void L2Normalize(float[] v)
    {
        float sum = 0f;
        for (int i = 0; i < v.Length; i++)
            sum += v[i] * v[i];

        float norm = MathF.Sqrt(sum);
        // An all-zero vector has norm 0. It is returned unchanged rather than filled with NaN, so
        // callers can see a zero norm in diagnostics.
        if (norm < 1e-10f)
            return; // degenerate — leave as-is

        float invNorm = 1f / norm;
        for (int i = 0; i < v.Length; i++)
            v[i] *= invNorm;
    }

    private void ValidateModelShape()
    {
        if (!_session.OutputMetadata.TryGetValue(OutputName, out var meta))
            throw new InvalidOperationException(
                $"[ArcFaceEncoder] Expected output tensor '{OutputName}' not found in model. " +
                "Verify that the model is w600k_r50.onnx from the InsightFace buffalo_l pack.");

        var dims = meta.Dimensions;
        // Only the rank and the second dimension are checked. The first dimension may be symbolic,
        // for example a dynamic batch size reported as -1.
        if (dims.Length != 2 || dims[1] != EmbeddingSize)
            throw new InvalidOperationException(
                $"[ArcFaceEncoder] Output tensor '{OutputName}' has unexpected shape " +
                $"[{string.Join(",", dims)}]. Expected [1, {EmbeddingSize}].");
    }

    /// <summary>
    /// Only the session holds unmanaged resources. The pooled buffer is returned within each Encode
    /// call.
    /// </summary>
    public void Dispose() => _session.Dispose();
}
