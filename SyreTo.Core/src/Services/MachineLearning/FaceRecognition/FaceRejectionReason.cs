namespace SyreTo.Core.Services.MachineLearning.FaceRecognition;

public enum FaceRejectionReason
{
    /// <summary>
    /// None is the enum's default value, so an unset reason reads as no rejection.
    /// </summary>
    None,
    LowScore,
    TinyBox,
    InvalidCrop,
    EncodingFailed
}
