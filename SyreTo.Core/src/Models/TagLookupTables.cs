/*
 * Defines lookup tables read from JSON for folder tags, named locations and person-name patterns,
 * along with the records for matches found with them. Properties marked JsonIgnore are not read
 * from the file. They are filled by CompilePatterns, CompilePattern or
 * BuildNormalizedExcludedTokens, which must run after loading and before those properties are
 * read. Until then the regex arrays and alias lists are empty, and CompiledRegex and
 * NormalizedExcludedTokens are null.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace SyreTo.Core.Models;

public sealed class FolderTagLookupFile
{
    public int Version { get; set; }
    public string TagType { get; set; } = string.Empty;
    public List<FolderTagLookupEntry> Entries { get; set; } = new();
}

public sealed class FolderTagLookupEntry
{
    public string CanonicalName { get; set; } = string.Empty;
    public List<string> Aliases { get; set; } = new();
    public List<string> RegexPatterns { get; set; } = new();
    public List<string> ExcludedPatterns { get; set; } = new();
    public string ParentCategory { get; set; } = string.Empty;
    public bool IsPublic { get; set; } = true;
    public int Priority { get; set; }

    /// <summary>
    /// Stays an empty array until a CompilePatterns overload runs.
    /// </summary>
    [JsonIgnore]
    public Regex[] CompiledIncludeRegex { get; private set; } = Array.Empty<Regex>();

    [JsonIgnore]
    public Regex[] CompiledExcludeRegex { get; private set; } = Array.Empty<Regex>();

    [JsonIgnore]
    public string NormalizedCanonicalName { get; private set; } = string.Empty;

    [JsonIgnore]
    public IReadOnlyList<string> NormalizedAliases { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Compiles regexes only and does not touch NormalizedCanonicalName or NormalizedAliases.
    /// </summary>
    public void CompilePatterns()
    {
        CompiledIncludeRegex = CompileList(RegexPatterns);
        CompiledExcludeRegex = CompileList(ExcludedPatterns);
    }

    /// <summary>
    /// Aliases whose normalized form is null or whitespace are dropped, so three aliases with one
    /// normalizing to "" give two entries. The canonical name is stored even when it normalizes to
    /// blank.
    /// </summary>
    public void CompilePatterns(Func<string, string> normalizer)
    {
        CompiledIncludeRegex = CompileList(RegexPatterns);
        CompiledExcludeRegex = CompileList(ExcludedPatterns);
        NormalizedCanonicalName = normalizer(CanonicalName);
        var normalizedAliases = new List<string>(Aliases.Count);
        foreach (var alias in Aliases)
        {
            var normalized = normalizer(alias);
            if (!string.IsNullOrWhiteSpace(normalized))
                normalizedAliases.Add(normalized);
        }
        NormalizedAliases = normalizedAliases;
    }

    /// <summary>
    /// A null or empty list returns the shared empty array. If a pattern is invalid, the Regex
    /// constructor throws. Because the include array is assigned before the exclude list compiles,
    /// a failure in the exclude list leaves the new include array in place.
    /// </summary>
    private static Regex[] CompileList(List<string> patterns)
    {
        if (patterns == null || patterns.Count == 0)
            return Array.Empty<Regex>();

        var compiled = new Regex[patterns.Count];
        for (int i = 0; i < patterns.Count; i++)
        {
            // Matching ignores case under invariant culture rules, so results do not depend on the
            // current thread culture.
            compiled[i] = new Regex(patterns[i], RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        }
        return compiled;
    }
}

public sealed class NamedLocationLookupFile
{
    public int Version { get; set; }
    public string TagType { get; set; } = string.Empty;
    public List<NamedLocationLookupEntry> Entries { get; set; } = new();
}

public sealed class NamedLocationLookupEntry
{
    public string CanonicalName { get; set; } = string.Empty;
    public List<string> Aliases { get; set; } = new();
    public string Country { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string LocationKind { get; set; } = string.Empty;
    public int Priority { get; set; }
}

public sealed class PersonSuggestionPatternFile
{
    public int Version { get; set; }
    public string TagType { get; set; } = string.Empty;
    public List<PersonSuggestionPatternEntry> Entries { get; set; } = new();

    /// <summary>
    /// The attribute fixes the JSON key name regardless of serializer naming settings.
    /// </summary>
    [JsonPropertyName("excludedPersonTokens")]
    public List<string> ExcludedPersonTokens { get; set; } = new();

    [JsonPropertyName("excludedFolderTerms")]
    public List<string> ExcludedFolderTerms { get; set; } = new();

    /// <summary>
    /// Stays null until BuildNormalizedExcludedTokens runs.
    /// </summary>
    [JsonIgnore]
    public HashSet<string>? NormalizedExcludedTokens { get; private set; }

    /// <summary>
    /// The two lists are not merged. ExcludedFolderTerms is returned only when ExcludedPersonTokens
    /// is empty. For example, zero person tokens and three folder terms return those three terms.
    /// </summary>
    public IReadOnlyList<string> GetExcludedPersonTokens()
    {
        if (ExcludedPersonTokens.Count > 0)
            return ExcludedPersonTokens;
        return ExcludedFolderTerms;
    }

    /// <summary>
    /// Builds a case-insensitive set from whichever list GetExcludedPersonTokens picks. Blank
    /// normalized values are skipped, and values that differ only in case collapse into one entry.
    /// </summary>
    public void BuildNormalizedExcludedTokens(Func<string, string> normalizer)
    {
        var tokens = GetExcludedPersonTokens();
        var hashSet = new HashSet<string>(tokens.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var token in tokens)
        {
            var normalized = normalizer(token);
            if (!string.IsNullOrWhiteSpace(normalized))
                hashSet.Add(normalized);
        }
        NormalizedExcludedTokens = hashSet;
    }
}

public sealed class PersonSuggestionPatternEntry
{
    public string PatternName { get; set; } = string.Empty;
    public string RegexPattern { get; set; } = string.Empty;
    public string ExtractedPersonGroupName { get; set; } = "person";
    public string ExtractedAgeGroupName { get; set; } = "age";
    public double Confidence { get; set; }
    public bool RequiresLifeEventContext { get; set; }

    [JsonIgnore]
    public Regex? CompiledRegex { get; private set; }

    /// <summary>
    /// A blank pattern leaves CompiledRegex unchanged, which is null on a fresh instance. An
    /// invalid pattern makes the Regex constructor throw.
    /// </summary>
    public void CompilePattern()
    {
        if (!string.IsNullOrWhiteSpace(RegexPattern))
        {
            CompiledRegex = new Regex(RegexPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        }
    }
}

/// <summary>
/// One folder-based tag hit, recording the matched folder segment and its distance from the file.
/// </summary>
public sealed class FolderTagMatch
{
    public string CanonicalName { get; set; } = string.Empty;
    public string SourceFolderSegment { get; set; } = string.Empty;
    public string MatchKind { get; set; } = string.Empty;
    public bool IsPublic { get; set; } = true;
    public double Confidence { get; set; }
    public int DistanceFromFile { get; set; }
    public TagType TagType { get; set; }
    public TagDesignation Designation { get; set; }
}

/// <summary>
/// One suggested person name taken from a folder segment, with an optional age and life event name.
/// </summary>
public sealed class PersonSuggestionMatch
{
    public string SuggestedPersonName { get; set; } = string.Empty;
    public string SourceFolderSegment { get; set; } = string.Empty;
    public string PatternName { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public int DistanceFromFile { get; set; }
    public int? ExtractedAge { get; set; }
    public string? InferredLifeEventName { get; set; }
}
