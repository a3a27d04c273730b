/*
 * Serves four folder-tagging lookup tables, each behind its own Lazy, so a JSON file is read and
 * its patterns compiled only when that table is first requested. Every alias and pattern is
 * compiled with FolderSegmentNormalizer.Normalize, so it compares in the same form as a normalized
 * folder name. Instance gives one shared object, while the public constructor lets callers create
 * others with their own caches.
 */
using System.Text.Json;
using SyreTo.Core.Models;

namespace SyreTo.Core.Services.Ingestion;

/// <summary>
/// Lookup tables for folder-name tagging (life events, events, named locations, person-name
/// patterns). Each table is read once from Lookups/&lt;name&gt;.json beside the program; a missing
/// file gives an empty table, so folder inference then adds nothing.
/// </summary>
public sealed class MetadataLookupRepository
{
    /// <summary>
    /// Lazy's default thread-safe mode builds the shared instance once.
    /// </summary>
    private static readonly Lazy<MetadataLookupRepository> LazyInstance = new(() => new MetadataLookupRepository());
    public static MetadataLookupRepository Instance => LazyInstance.Value;

    /// <summary>
    /// Lets the JSON files use any casing for property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly Lazy<FolderTagLookupFile> _lifeEvents;
    private readonly Lazy<FolderTagLookupFile> _events;
    private readonly Lazy<IReadOnlyList<FolderTagLookupEntry>> _namedLocations;
    private readonly Lazy<PersonSuggestionPatternFile> _personPatterns;

    public MetadataLookupRepository()
    {
        // AppContext.BaseDirectory is the program's folder, so the tables do not depend on the
        // working directory.
        var directory = Path.Combine(AppContext.BaseDirectory, "Lookups");
        _lifeEvents = new(() => LoadFolderTags(Path.Combine(directory, "lifeevents.json")));
        _events = new(() => LoadFolderTags(Path.Combine(directory, "events.json")));
        _namedLocations = new(() => MapLocations(Load<NamedLocationLookupFile>(Path.Combine(directory, "namedlocations.json"))));
        _personPatterns = new(() =>
        {
            var file = Load<PersonSuggestionPatternFile>(Path.Combine(directory, "personsuggestionpatterns.json"));
            // Each entry's pattern is compiled once, at load, and not on every lookup.
            file.Entries.ForEach(entry => entry.CompilePattern());
            // Normalizes the excluded tokens the same way as folder segments, so both compare in
            // one form.
            file.BuildNormalizedExcludedTokens(FolderSegmentNormalizer.Normalize);
            return file;
        });
    }

    public FolderTagLookupFile GetLifeEventsLookup() => _lifeEvents.Value;
    public FolderTagLookupFile GetEventsLookup() => _events.Value;
    /// <summary>
    /// Builds a new list on each call, highest priority first. Entries with equal priority keep
    /// their file order because OrderByDescending is stable.
    /// </summary>
    public IReadOnlyList<FolderTagLookupEntry> GetLifeEventsSorted() => Sorted(_lifeEvents.Value.Entries);
    public IReadOnlyList<FolderTagLookupEntry> GetEventsSorted() => Sorted(_events.Value.Entries);
    public IReadOnlyList<FolderTagLookupEntry> GetNamedLocationsMapped() => _namedLocations.Value;
    public PersonSuggestionPatternFile GetPersonSuggestionPatternsLookup() => _personPatterns.Value;

    private static IReadOnlyList<FolderTagLookupEntry> Sorted(List<FolderTagLookupEntry> entries)
        => entries.OrderByDescending(entry => entry.Priority).ToList();

    private static FolderTagLookupFile LoadFolderTags(string path)
    {
        var file = Load<FolderTagLookupFile>(path);
        file.Entries.ForEach(entry => entry.CompilePatterns(FolderSegmentNormalizer.Normalize));
        return file;
    }

    /// <summary>
    /// Turns named locations into folder-tag entries, with the country as ParentCategory, sorted by
    /// priority once when the table loads.
    /// </summary>
    private static IReadOnlyList<FolderTagLookupEntry> MapLocations(NamedLocationLookupFile file)
        => file.Entries.OrderByDescending(entry => entry.Priority).Select(location =>
        {
            var entry = new FolderTagLookupEntry
            {
                CanonicalName = location.CanonicalName,
                Aliases = location.Aliases,
                ParentCategory = location.Country,
                Priority = location.Priority
            };
            entry.CompilePatterns(FolderSegmentNormalizer.Normalize);
            return entry;
        }).ToList();

    private static T Load<T>(string path) where T : new()
    {
        if (!File.Exists(path))
            return new T();
        // A missing file or a JSON null gives an empty object. Malformed JSON throws JsonException
        // when the table is first read.
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? new T();
    }
}
