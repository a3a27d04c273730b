namespace SyreTo.Core.Models;

/// <summary>Whether an image's file is still where the library recorded it.</summary>
public enum ImageAvailabilityState
{
    Available = 0,
    Missing = 1,
    Deleted = 2,
}

/// <summary>Kind of tag; stored as its number.</summary>
public enum TagType
{
    Default = 0,
    Custom = 1,
    Event = 2,
    LifeEvent = 3,
    Location = 4,
    SuggestedPerson = 5,
}

/// <summary>Who a tag belongs to and who may see it; stored as its number.</summary>
public enum TagDesignation
{
    None = 0,
    UserCreated = 1,
    Private = 2,
    System = 3,
    SystemPublic = 4,
    SystemInternal = 5,
}

/// <summary>What TaggedEntity.EntityId points at.</summary>
public enum TaggedEntityType
{
    Image = 0,
}

/// <summary>How clearly a detected face can be used for grouping.</summary>
public enum FaceKind
{
    Clear = 0,
    Unclear = 1,
}

/// <summary>How a face got its person.</summary>
public enum RecognitionState
{
    Unrecognized = 0,
    InferredFromPreviousMatches = 1,
}

/// <summary>ONNX Runtime execution providers to use for face detection and recognition.</summary>
public enum OnnxProcessingMode
{
    Cpu = 0,
    Gpu = 1,
    CpuAndGpu = 2,
}
