namespace SyreTo.Core.Models;

/// <summary>One metadata tag read from a file (table MetaDataItems), e.g. Group "Exif IFD0", Key "Model".</summary>
public class MetaDataItem
{
    public int Id { get; set; }

    public string Group { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public int ImageEntityId { get; set; }

    public ImageEntity ImageEntity { get; set; }
}
