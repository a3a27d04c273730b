using System.Buffers;
using SyreTo.Core.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using NetVips;
using SixLabors.ImageSharp;
using Image = NetVips.Image;

namespace SyreTo.Core.Services.MachineLearning.FaceRecognition;



// ==================== det_500m ====================
// (Image normalization)
//      ↓
// det_500m.onnx (SCRFD)
//      ↓
// Face detection
// ==================================================

public sealed class ScrfdDetector : IDisposable
{
	/// <summary>
	/// The side of the square input the detector takes; the tensor sizes and BuildLetterboxTensor
	/// follow it.
	/// </summary>
	private const int InputSize = 640;

	// det_500m has 2 anchors per feature map location.
	// Stride 8 → 80×80 = 6,400 locations × 2 = 12,800 anchors
	// Stride 16 → 40×40 = 1,600 locations × 2 = 3,200 anchors
	// Stride 32 → 20×20 = 400  locations × 2 = 800  anchors
	// Total = 16,800
	private const int NumAnchors = 2;

	// det_500m output tensor names, one per stride level.
	private static readonly string[] ScoreNames = ["443", "468", "493"];
	private static readonly string[] BoxNames = ["446", "471", "496"];
	private static readonly string[] KpsNames = ["449", "474", "499"];

	/// <summary>
	/// Each stride's index must line up with the same index in the three name arrays.
	/// </summary>
	private static readonly int[] Strides = [8, 16, 32];

	private readonly InferenceSession _session;
	private readonly ILiveGalleryLogger _logger;

	public ScrfdDetector(
		string modelPath,
		SessionOptions options,
		ILiveGalleryLogger logger)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
		ArgumentNullException.ThrowIfNull(options);
		ArgumentNullException.ThrowIfNull(logger);

		_logger = logger;
		_session = new InferenceSession(modelPath, options);
		// A model with other output names fails here, when it is loaded, rather than on the first
		// Detect call.
		ValidateOutputNames();
	}

	/// <summary>
	/// Detects faces in the image at <paramref name="imagePath"/> and returns their
	/// bounds, scores and five landmarks in original image coordinates.
	/// </summary>
	public IReadOnlyList<DetectedFace> Detect(
		string imagePath,
		float scoreThreshold = 0.5f,
		float nmsThreshold = 0.4f)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);

		// ── 1. Load, normalise colour space, and letterbox ──────────────────────────
		//
		// libvips pipelines are lazy, so the file is not decoded until the
		// WriteToMemory() call triggers execution. The using declarations scope the
		// full load → letterbox → fill pipeline, and the image objects are released
		// as soon as 'tensor' is filled.

		const int ChannelSize = InputSize * InputSize;     // 409,600
		// This is 3 × 640 × 640 floats in NCHW order, matching the [1, 3, 640, 640] input shape.
		const int TensorSize = 3 * ChannelSize; // 1,228,800

		// Rent once; held for the lifetime of the session.Run() call.
		// ArrayPool<float>.Return must be called in a try/finally below.
		var tensorBuffer = ArrayPool<float>.Shared.Rent(TensorSize);
		try
		{
			int origWidth;
			int origHeight;
			float inverseScale;

			// Sequential access lets libvips decode in a single top-to-bottom pass, which the
			// load, resize and write pipeline needs.
			using (var src = Image.NewFromFile(imagePath, access: NetVips.Enums.Access.Sequential))
			{
				origWidth = src.Width;
				origHeight = src.Height;

				// Floating-point scale (SCRFD uses the same float scale for both axes).
				float scale = MathF.Min(
					(float)InputSize / origWidth,
					(float)InputSize / origHeight);

				// Only a scale is needed to map back to the original image, with no offset,
				// because the thumbnail is placed at the top-left of the canvas. For a 1920×1080
				// photo, scale = min(640/1920, 640/1080) = 0.3333, so inverseScale = 3.
				inverseScale = 1f / scale;

				using var rgb = NormalizeToRgb8(src);

				using var thumb = rgb.Resize(scale, NetVips.Enums.Kernel.Linear);

				int thumbWidth = thumb.Width;   // actual rounded dimensions after Resize
				int thumbHeight = thumb.Height;

				// Writing to memory is the step that decodes the file. The actual rounded
				// thumbnail size is passed on, not 640 × scale, so rows are read with the true
				// stride.
				BuildLetterboxTensor(thumb.WriteToMemory<byte>(), thumbWidth, thumbHeight, tensorBuffer);

			}
			// 'src', 'rgb', and 'thumb' are released here.
			// tensorBuffer is complete; safe to wrap in DenseTensor and pass to ONNX Runtime.

			// ── 2. ONNX inference (session.Run() is blocking) ────────────────────────
			var inputTensor = new DenseTensor<float>(
				tensorBuffer.AsMemory(0, TensorSize),
				[1, 3, InputSize, InputSize]);

			// Input name must match the ONNX model's input tensor name.
			var inputs = new List<NamedOnnxValue>
			{
				NamedOnnxValue.CreateFromTensor("input.1", inputTensor)
			};

			// Disposing the results releases the native output memory, so the tensors read from it
			// must not outlive this method.
			using var results = _session.Run(inputs);

			// ── 3. Decode the nine output tensors ────────────────────────────────────

			var scoreMaps = new Tensor<float>[Strides.Length];
			var bboxMaps = new Tensor<float>[Strides.Length];
			var kpsMaps = new Tensor<float>[Strides.Length];

			foreach (var result in results)
			{
				for (int i = 0; i < Strides.Length; i++)
				{
					// Each output name fills exactly one slot. The constructor has already checked
					// that all nine names exist, so no map is left null when decoding starts.
					if (result.Name == ScoreNames[i]) { scoreMaps[i] = result.AsTensor<float>(); break; }
					if (result.Name == BoxNames[i]) { bboxMaps[i] = result.AsTensor<float>(); break; }
					if (result.Name == KpsNames[i]) { kpsMaps[i] = result.AsTensor<float>(); break; }
				}
			}

			// ── 4. Decode + filter ────────────────────────────────────────────────────

			var candidates = new List<DetectedFace>();

			for (int levelIdx = 0; levelIdx < Strides.Length; levelIdx++)
			{
				int stride = Strides[levelIdx];

				// Per level, anchors = H × W × NumAnchors with H = W = InputSize / stride:
				//   Score [anchors, 1]  — foreground probability
				//   Box   [anchors, 4]  — distances: left, top, right, bottom
				//   KPS   [anchors, 10] — 5 landmarks × (x, y)
				int gridH = InputSize / stride;
				int gridW = InputSize / stride;
				int numAnchors = gridH * gridW * NumAnchors;

				var scores = scoreMaps[levelIdx];
				var bboxes = bboxMaps[levelIdx];
				var keypoints = kpsMaps[levelIdx];

				for (int anchorIdx = 0; anchorIdx < numAnchors; anchorIdx++)
				{
					float score = scores[anchorIdx, 0];
					// A score equal to the threshold is kept.
					if (score < scoreThreshold)
						continue;

					// Grid (cx, cy) centres for this anchor pair.
					// anchorIdx / 2 is the spatial grid index (two anchors per cell: even = cell
					//   index*2, odd = cell index*2+1). Within each cell, W varies fastest.
					int cell = anchorIdx / 2;
					// Anchor centres sit on the cell's top-left corner, not its middle. For
					// example, with stride 16, gridW 40 and anchorIdx 85, cell is 42, so cx = (42
					// % 40) * 16 = 32 and cy = (42 / 40) * 16 = 16.
					float cx = (cell % gridW) * stride;
					float cy = (cell / gridW) * stride;

					// Distance-to-bbox decoding scale: dist * stride maps grid-unit distance
					// back into letterbox pixel space.
					// Bbox: left = cx - d0*stride, top = cy - d1*stride,
					//       right = cx + d2*stride, bottom = cy + d3*stride
					// Combined with inverseScale: multiply full pixel coords by inverseScale
					// to map from letterbox space (640×640) back to original image space.
					float left = (cx - bboxes[anchorIdx, 0] * stride) * inverseScale;
					float top = (cy - bboxes[anchorIdx, 1] * stride) * inverseScale;
					float right = (cx + bboxes[anchorIdx, 2] * stride) * inverseScale;
					float bottom = (cy + bboxes[anchorIdx, 3] * stride) * inverseScale;

					// Each candidate owns its own landmark array.
					var kps = new PointF[5];
					for (int pt = 0; pt < 5; pt++)
					{
						kps[pt] = new PointF(
							(cx + keypoints[anchorIdx, pt * 2] * stride) * inverseScale,
							(cy + keypoints[anchorIdx, pt * 2 + 1] * stride) * inverseScale);
					}

					candidates.Add(new DetectedFace
					{
						Bounds = new RectangleF(left, top, right - left, bottom - top),
						Score = score,
						Landmarks = kps
					});
				}
			}

			// ── 5. Greedy NMS ─────────────────────────────────────────────────────────

			var faces = GreedyNms(candidates, nmsThreshold);

			// Only the file name is logged, not the full path.
			_logger.LogDebug($"[ScrfdDetector] Detected {faces.Count} face(s) in {Path.GetFileName(imagePath)}");

			return faces;
		}
		finally
		{
			// The rented array can be longer than TensorSize. Only the first TensorSize floats are
			// filled and wrapped, and the array goes back to the pool even when decoding or
			// inference throws.
			ArrayPool<float>.Shared.Return(tensorBuffer);
		}
	}

	/// <summary>
	/// Fills the pre-allocated <paramref name="tensor"/> array with a
	/// pre-normalised letterbox tensor for the thumbnail @ TopLeft.
	/// <para>
	/// Padding region is filled with (0 - 127.5) / 128 = -0.99609375f, which is
	/// the mean-subtracted representation of pure black — the neutral colour
	/// for SCRFD's insightface normalisation convention.
	/// </para>
	/// </summary>
	private static void BuildLetterboxTensor(byte[] rgbHwc, int imageW, int imageH, float[] tensor)
	{
		// Pre-fill entire tensor with (0 - 127.5) / 128.
		Array.Fill(tensor, (0f - 127.5f) / 128f, 0, 3 * InputSize * InputSize);

		// Copy thumbnail pixels into the top-left corner of the tensor.
		for (int y = 0; y < imageH; y++)
		{
			// The source is interleaved HWC with a row stride of imageW*3. The destination is
			// planar CHW with a row stride of 640 and one 640×640 plane per channel.
			int spatialBase = y * imageW * 3;
			int chOffset0 = y * InputSize;
			int chOffset1 = InputSize * InputSize + y * InputSize;
			int chOffset2 = InputSize * InputSize * 2 + y * InputSize;

			for (int x = 0; x < imageW; x++)
			{
				int basePixel = spatialBase + x * 3;

				// Channel 0 = R
				tensor[chOffset0 + x] = (rgbHwc[basePixel + 0] - 127.5f) / 128f;
				// Channel 1 = G
				tensor[chOffset1 + x] = (rgbHwc[basePixel + 1] - 127.5f) / 128f;
				// Channel 2 = B
				tensor[chOffset2 + x] = (rgbHwc[basePixel + 2] - 127.5f) / 128f;
			}
		}
	}


	/// <summary>
	/// Ensures the image has exactly 3 bands (sRGB, 0-255) with no alpha channel.
	/// <para>
	/// Alpha is flattened against the libvips default background (black) before
	/// the colourspace conversion.
	/// </para>
	/// </summary>
	private static Image NormalizeToRgb8(Image src)
	{
		// Flatten alpha if present, then convert to sRGB
		Image colourspace = src.HasAlpha()
			? src.Flatten().Colourspace(NetVips.Enums.Interpretation.Srgb)
			: src.Colourspace(NetVips.Enums.Interpretation.Srgb);

		// Force 8-bit (guard against unexpected 16-bit sources)
		return colourspace.Format != NetVips.Enums.BandFormat.Uchar
			? colourspace.Cast(NetVips.Enums.BandFormat.Uchar)
			: colourspace;
	}

	/// <summary>
	/// Standard greedy NMS: sort by score descending, suppress candidates
	/// with IoU above <paramref name="threshold"/> against each accepted face.
	/// </summary>
	private static IReadOnlyList<DetectedFace> GreedyNms(
		List<DetectedFace> candidates,
		float threshold)
	{
		// Boxes must be in descending score order so that each kept box outscores every box it
		// suppresses.
		candidates.Sort((a, b) => b.Score.CompareTo(a.Score));

		var output = new List<DetectedFace>(candidates.Count);
		var suppressed = new bool[candidates.Count];

		for (int i = 0; i < candidates.Count; i++)
		{
			if (suppressed[i]) continue;

			output.Add(candidates[i]);

			for (int j = i + 1; j < candidates.Count; j++)
			{
				// The comparison is strict, so a pair whose IoU equals the threshold is kept.
				if (!suppressed[j] &&
					Iou(candidates[i].Bounds, candidates[j].Bounds) > threshold)
				{
					suppressed[j] = true;
				}
			}
		}

		return output;
	}

	private static float Iou(RectangleF a, RectangleF b)
	{
		float left = MathF.Max(a.Left, b.Left);
		float top = MathF.Max(a.Top, b.Top);
		float right = MathF.Min(a.Right, b.Right);
		float bottom = MathF.Min(a.Bottom, b.Bottom);

		float intWidth = MathF.Max(0f, right - left);
		float intHeight = MathF.Max(0f, bottom - top);
		float inter = intWidth * intHeight;

		// Returning early here avoids 0/0 when both boxes have zero area.
		if (inter == 0f)
			return 0f;

		float area = a.Width * a.Height;
		float bArea = b.Width * b.Height;

		return inter / (area + bArea - inter);
	}

	/// <summary>
	/// Verifies that all nine SCRFD output tensor names are present in the session's
	/// output metadata.
	/// </summary>
	private void ValidateOutputNames()
	{
		var allNames = ScoreNames
			.Concat(BoxNames)
			.Concat(KpsNames);

		foreach (var name in allNames)
		{
			if (!_session.OutputMetadata.ContainsKey(name))
			{
				throw new InvalidOperationException(
					$"[ScrfdDetector] Expected output tensor '{name}' not found " +
					$"in model. Verify that the model is det_500m.onnx from the " +
					$"InsightFace buffalo_sc pack.");
			}
		}
	}

	/// <summary>
	/// The session owns native resources; Detect must not be called after this.
	/// </summary>
	public void Dispose() => _session.Dispose();
}
