using System.Text;

namespace SyreTo.Core.Models;

/// <summary>
/// How search results are grouped. Date groups by year and month (the only mode SearchService
/// runs natively); Day and None are the gallery page's requests, which the service turns into Date.
/// </summary>
public enum GroupingMode
{
    None,
    Date,
    Day,
    Person,
    Folder,
    CameraModel
}

/// <summary>How several selected people combine: Or = any of them, And = all of them.</summary>
public enum PersonFilterMode
{
    Or,
    And
}

/// <summary>Result order; DateTakenDesc (newest first) is the default.</summary>
public enum SortMode
{
    DateTakenDesc,
    DateTakenAsc,
    DateAddedDesc,
    DateAddedAsc,
    FileNameAsc,
    FileNameDesc
}

/// <summary>Inclusive date range; a null bound leaves that side open.</summary>
public sealed class DateRange
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}

/// <summary>
/// Strongly typed search criteria plus paging for <see cref="Services.Search.ISearchService"/>.
/// </summary>
public sealed class SearchFilter
{
    /// <summary>A new empty filter each time, so a caller's changes never leak into another's.</summary>
    public static SearchFilter Empty => new();

    public string? TextSearch { get; set; }
    public IReadOnlyList<int> PersonIds { get; set; } = Array.Empty<int>();
    public PersonFilterMode PersonFilterMode { get; set; }
    public IReadOnlyList<int> TagIds { get; set; } = Array.Empty<int>();
    public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> CameraModels { get; set; } = Array.Empty<string>();
    public DateRange? DateTaken { get; set; }
    public DateRange? DateAdded { get; set; }
    public bool? HasFaces { get; set; }
    public bool? HasGpsCoordinates { get; set; }
    public bool ThumbnailsOnly { get; set; }
    public GroupingMode GroupBy { get; set; }
    /// <summary>Key of one group ("yyyy-MM" or "date-unknown") for per-group queries.</summary>
    public string? GroupKey { get; set; }
    public SortMode SortOrder { get; set; }
    public int Offset { get; set; }
    public int Take { get; set; }

    public SearchFilter Clone()
    {
        var copy = (SearchFilter)MemberwiseClone();
        copy.DateTaken = DateTaken is null ? null : new DateRange { From = DateTaken.From, To = DateTaken.To };
        copy.DateAdded = DateAdded is null ? null : new DateRange { From = DateAdded.From, To = DateAdded.To };
        return copy;
    }

    /// <summary>Short text naming the criteria that are set, for logs.</summary>
    public string GetDescription()
    {
        var sb = new StringBuilder();
        void Add(string part) => sb.Append(sb.Length == 0 ? string.Empty : ", ").Append(part);

        if (!string.IsNullOrWhiteSpace(TextSearch)) Add($"Text='{TextSearch}'");
        if (PersonIds.Count > 0) Add($"Persons[{PersonFilterMode}]={string.Join("/", PersonIds)}");
        if (TagIds.Count > 0) Add($"TagIds={string.Join("/", TagIds)}");
        if (Tags.Count > 0) Add($"Tags={string.Join("/", Tags)}");
        if (CameraModels.Count > 0) Add($"Cameras={string.Join("/", CameraModels)}");
        if (DateTaken != null) Add($"Taken={DateTaken.From:d}..{DateTaken.To:d}");
        if (DateAdded != null) Add($"Added={DateAdded.From:d}..{DateAdded.To:d}");
        if (HasFaces.HasValue) Add($"HasFaces={HasFaces}");
        if (HasGpsCoordinates.HasValue) Add($"HasGps={HasGpsCoordinates}");
        if (ThumbnailsOnly) Add("ThumbnailsOnly");
        if (!string.IsNullOrWhiteSpace(GroupKey)) Add($"Group={GroupKey}");
        Add($"GroupBy={GroupBy}, Sort={SortOrder}");
        return sb.ToString();
    }
}
