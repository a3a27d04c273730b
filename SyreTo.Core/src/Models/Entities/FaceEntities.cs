namespace SyreTo.Core.Models;

/// <summary>A person faces are assigned to (table People); Name may stay empty until the user names it.</summary>
public class PersonEntity
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public List<FaceEntity> Faces { get; set; } = [];
}

/// <summary>A face found in an image (table Faces); the box is in image pixels.</summary>
public class FaceEntity
{
    public int Id { get; set; }

    public int ImageId { get; set; }

    public ImageEntity Image { get; set; }

    public int? PersonId { get; set; }

    public PersonEntity? Person { get; set; }

    public FaceEncodingEntity? FaceEncoding { get; set; }

    public double Left { get; set; }

    public double Top { get; set; }

    public double Right { get; set; }

    public double Bottom { get; set; }

    public double Yaw { get; set; }

    public double Pitch { get; set; }

    public double Roll { get; set; }

    public int? ClusterId { get; set; }

    public string? CroppedFaceImagePath { get; set; }

    public string? SuggestedWLPGPersonName { get; set; }

    /// <summary>True when the user chose the person; automatic reclustering leaves such faces alone.</summary>
    public bool IsUserSpecifiedIdentity { get; set; }

    public FaceKind FaceKind { get; set; } = FaceKind.Clear;

    public RecognitionState RecognitionState { get; set; } = RecognitionState.Unrecognized;

    public FaceModel ToFaceModel() => new()
    {
        Id = Id,
        ImageId = ImageId,
        PersonId = PersonId,
        PersonName = Person?.Name ?? string.Empty,
        Left = Left,
        Top = Top,
        Right = Right,
        Bottom = Bottom,
        CroppedFaceImagePath = CroppedFaceImagePath,
        SuggestedWLPGPersonName = SuggestedWLPGPersonName,
        IsUserSpecifiedIdentity = IsUserSpecifiedIdentity,
    };
}

/// <summary>The embedding of one face (table FaceEncodings): float32 values as raw bytes.</summary>
public class FaceEncodingEntity
{
    public int Id { get; set; }

    public int FaceId { get; set; }

    public FaceEntity Face { get; set; }

    public byte[] EncodingData { get; set; } = [];
}
