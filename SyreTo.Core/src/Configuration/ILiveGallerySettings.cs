namespace SyreTo.Core.Configuration;

/// <summary>The part of <see cref="LiveGallerySettings"/> that building image models reads.</summary>
public interface ILiveGallerySettings
{
    string Directory_Thumbnails { get; }
}
