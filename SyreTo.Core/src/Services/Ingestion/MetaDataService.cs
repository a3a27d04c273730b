/*
 * Reads image metadata for a batch ingestion pipeline and turns each file into a MetaDataResult
 * for the image repository. DoWorkAsync walks the work items one at a time and calls
 * ProcessWorkItemAsync, which runs ExtractMetadata, then panorama tagging, optional face detection
 * and content hashing, before SaveResultsAsync hands the batch to the repository. ExtractMetadata
 * opens one read stream that serves both MetadataExtractor and the embedded-thumbnail copy. It
 * then copies tag descriptions and adds XMP, XPKeywords and folder-name inference items. Folder
 * inference walks the parent folders once, matches them against lookup lists and person patterns,
 * and reuses per-thread scratch sets that each method clears on entry.
 */
using SyreTo.Core.Configuration;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Iptc;
using MetadataExtractor.Formats.Xmp;
using MetadataExtractor.IO;
using NetVips;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Buffers;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Image = SixLabors.ImageSharp.Image;

namespace SyreTo.Core.Services.Ingestion;

/// <summary>
/// Orchestrates metadata extraction, embedded EXIF thumbnail detection/extraction,
/// and persistence of <see cref="ThumbnailItem"/> / <see cref="MetaDataItem"/> records.
/// </summary>
public sealed class MetaDataService : ServiceOrchestrator.PhotoProcessingServiceBase, IPhotoProcessingService
{
    /// <summary>
    /// Optional; ProcessWorkItemAsync calls it only when one was supplied, extraction succeeded and
    /// the file still exists.
    /// </summary>
    private readonly IExifFaceDetector exifFaceDetector;
    /// <summary>
    /// Captured from the repository singleton; supplies the life-event, event, named-location and
    /// person-pattern lookups that folder inference matches against.
    /// </summary>
    private readonly MetadataLookupRepository metadataLookupRepository;

    /// <summary>
    /// The cancellation token goes to the base class; DoWorkAsync checks it between work items
    /// through the inherited CancellationToken property.
    /// </summary>
    public MetaDataService(
                    IImageRepository imageRepository,
                    LiveGallerySettings settings,
                    ILiveGalleryLogger logger,
                    CancellationToken cancellationToken,
                    IExifFaceDetector? exifFaceDetector = null
                )
                    : base(imageRepository, settings, logger, cancellationToken)
    {
        this.exifFaceDetector = exifFaceDetector; // OK to be null — detection is skipped gracefully
        metadataLookupRepository = MetadataLookupRepository.Instance;
    }

    // Reused per extraction — avoids allocating a new HashSet on every call.
    [ThreadStatic] private static HashSet<(Type DirType, int TagType)>? t_seenKeys;
    /// <summary>
    /// Like t_seenKeys, each set is created lazily per thread and cleared at the start of the one
    /// method that uses it. Those methods contain no awaits, so a set is never carried across a
    /// thread switch. Its contents mean nothing outside a single call.
    /// </summary>
    [ThreadStatic] private static HashSet<string>? t_seenCanonicalNames;
    [ThreadStatic] private static HashSet<string>? t_existingTagKeys;
    [ThreadStatic] private static HashSet<string>? t_seenSuggestions;

    /// <summary>
    /// Compared as case-insensitive substrings of XMP property keys; a key containing any one of
    /// these is copied into the result under the group "XMP-WLPG".
    /// </summary>
    private static readonly string[] WlpgXmpKeyFragments =
    {
        "RegionInfo",
        "PersonDisplayName",
        "Rectangle",
        "PersonEmailDigest",
        "MPRI:",
        "MPReg:"
    };

    /// <summary>
    /// Selects images that have no processing-result row whose service name equals this class name,
    /// so once a result for an image is saved, that image drops out of later work queries. It is an
    /// expression tree, so a query provider can translate it rather than run it in memory.
    /// </summary>
    private static System.Linq.Expressions.Expression<System.Func<ImageEntity, bool>> BuildWorkFilterPredicate() =>
        image => !image.ImageProcessingServiceResults.Any(result =>
            result.ImageProcessingService != null &&
            result.ImageProcessingService.ServiceName == nameof(MetaDataService));

    /// <summary>
    /// Built once per process and shared by every instance through the WorkFilterPredicate
    /// override.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<System.Func<ImageEntity, bool>> s_workFilterPredicate
        = BuildWorkFilterPredicate();

    public override System.Linq.Expressions.Expression<System.Func<ImageEntity, bool>> WorkFilterPredicate
        => s_workFilterPredicate;

    /// <summary>
    /// Synchronous path: extraction only, with no image id, panorama tag, face detection or content
    /// hashes.
    /// </summary>
    public override IPhotoProcessingResult ProcessPhoto(string filename)
        => ExtractMetadata(filename);

    /// <summary>
    /// Only MetaDataResult items reach the repository; results of any other type in the list are
    /// dropped. An empty filtered list skips the repository call altogether.
    /// </summary>
    protected override Task SaveResultsAsync(List<IPhotoProcessingResult> results, CancellationToken cancellationToken)
    {
        var metaResults = results.OfType<MetaDataResult>().ToList();
        if (metaResults.Count <= 0)
            return Task.CompletedTask;

        return _imageRepository.HandleMetaDataResultAsync(metaResults, cancellationToken);
    }

    protected override async ValueTask<IPhotoProcessingResult> ProcessWorkItemAsync(ImageEntity workItem, CancellationToken cancellationToken)
    {
        // Don't throw — returning a result (even a failed one) ensures markers are written
        // so the service never picks up the same file again.
        var result = ExtractMetadata(workItem.FullPath, workItem.Id);

        // The ids let the repository tie the result back to the image row and its source
        // directory.
        result.WorkItemId = workItem.Id;

        result.MediaSourceDirectoryEntityId = workItem.MediaSourceDirectoryEntityId;

        // Runs even when extraction failed, because it uses the Width and Height already stored on
        // the entity rather than reading the file.
        await AddPanoramaTagsAsync(workItem, result).ConfigureAwait(false);

        // Optional face detection
        if (exifFaceDetector != null && result.Success && File.Exists(workItem.FullPath))
        {
            // Stores whatever confidence the detector returns; this runs only when a detector was
            // injected.
            result.ExifFaceDetectionConfidence = await exifFaceDetector
                .DetectFacesAsync(workItem.FullPath, cancellationToken)
                .ConfigureAwait(false);
        }

        // Hashing runs only for files that parsed successfully and still exist, so unsupported or
        // missing files keep their old hash fields unchanged.
        if (result.Success && File.Exists(workItem.FullPath))
        {
            // The stored verification time is compared for exact equality with the file's current
            // last-write time. Example: a file saved again one second later no longer matches, so
            // both hashes are recomputed; an untouched file matches and hashing is skipped.
            var needsHash = workItem.ContentHash == null
                         || workItem.LastHashVerifiedUtc == null
                         || workItem.LastHashVerifiedUtc != File.GetLastWriteTimeUtc(workItem.FullPath);

            if (needsHash)
            {
                var (contentHash, perceptualDHash) = await ComputeImageHashesAsync(workItem.FullPath, cancellationToken).ConfigureAwait(false);
                result.ContentHash = contentHash;
                result.PerceptualDHash = perceptualDHash;
                // Records the file's write time rather than the current time, so that on the next
                // run the check at 106 matches while the file stays unchanged.
                result.LastHashVerifiedUtc = File.GetLastWriteTimeUtc(workItem.FullPath);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a result on every path and does not throw to the caller. Success starts false, so
    /// each early return or caught exception yields a failed result that can still be saved.
    /// </summary>
    private MetaDataResult ExtractMetadata(string imageFilePath, int? imageId = null)
    {
        var stopWatch = Stopwatch.StartNew();
        var result = new MetaDataResult
        {
            Success = false,
            FullPath = imageFilePath,
            // Pre-size for typical EXIF/XMP/IPTC tag count — media can have 100+ tags.
            MetaDataItems = new List<MetaDataItem>(capacity: 72)
        };

        // A missing or empty path returns before FileHash is computed and before any stream is
        // opened. The reason is stored in both Exception and Notes.
        if (string.IsNullOrEmpty(imageFilePath) || !File.Exists(imageFilePath))
        {
            var idSuffix = imageId.HasValue ? $" (ID: {imageId.Value})" : "";
            var reason = string.IsNullOrEmpty(imageFilePath)
                ? $"Image file path is null or empty{idSuffix}."
                : $"Image file does not exist at path: {imageFilePath}{idSuffix}";
            Logger.LogWarning($"⚠️ {reason}");
            result.Exception = new Exception(reason);
            result.Notes = reason;
            return result;
        }

        // The FileHash computed next depends only on the full path and the last-write ticks, not
        // on file contents.
        Logger.LogDebug($"START: {imageFilePath}");

        // MD5 of path+ticks — change-detection key.
        result.FileHash = ComputeFileHash(imageFilePath);

        // ImageProcessingException from MetadataExtractor marks an unsupported format at warning
        // level; any other exception, including one raised by the thumbnail or folder-inference
        // steps, is logged as an error. Both paths set Success and IsValidImage to false.
        try
        {
            // One read-shared handle, used both for metadata reading and for
            // extracting the embedded EXIF thumbnail.
            using var fileStream = new FileStream(
                imageFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,           // Still allows other processes to read
                bufferSize: 4096          // Buffered read; thumbnail extraction shares this handle
            );

            // Read all metadata
            IReadOnlyList<MetadataExtractor.Directory> directories = ImageMetadataReader.ReadMetadata(fileStream);

            // Used only for the debug summary; tagsProcessed also counts tags later dropped as
            // duplicates or blank values.
            var tagsProcessed = 0;
            var tagsSkipped = 0;

            // Reused per thread via [ThreadStatic] so no alloc per file.
            var seen = t_seenKeys ??= new HashSet<(Type, int)>(capacity: 96);
            // Clearing is required because the set is per thread and still holds keys from the
            // previous file handled on this thread.
            seen.Clear();

            // Extract all tags from all directories
            foreach (var directory in directories)
            {
                foreach (var tag in directory.Tags)
                {
                    // Counted before the description is read, so tags that throw are included in
                    // both processed and skipped counts.
                    tagsProcessed++;
                    string? description = null;

                    // Reading a description can throw on malformed tag data — skip that tag.
                    try
                    {
                        // Description is formatted on demand, which is why a malformed value
                        // throws here instead of while the directories are being read.
                        description = tag.Description;
                    }
                    catch (BufferBoundsException ex)
                    {
                        Logger.LogWarning($"⚠️ BufferBoundsException tag '{directory.Name}-{tag.Name}': {ex.Message}");
                        tagsSkipped++;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"⚠️ Tag error '{directory.Name}-{tag.Name}': {ex.Message}");
                        tagsSkipped++;
                        continue;
                    }

                    // Dedup per extraction — first-seen wins.
                    if (!seen.Add((directory.GetType(), tag.Type)))
                        continue;

                    // The duplicate check above runs before this blank check. A first occurrence
                    // with a blank description therefore claims its key, and a later duplicate
                    // with a real value is dropped.
                    if (!string.IsNullOrWhiteSpace(description))
                    {
                        var metadataItem = new MetaDataItem
                        {
                            Group = directory.Name,
                            Key = tag.Name,
                            Value = description
                        };
                        // Group is the directory name and Key the tag name, so items from
                        // different directories can share a key name.
                        result.MetaDataItems.Add(metadataItem);
                    }
                }
            }

            // The saved count covers raw tags only; the XMP, keyword and folder-inference items
            // are appended after this point.
            Logger.LogDebug($"   🏷️ {tagsProcessed} processed, {result.MetaDataItems.Count} saved, {tagsSkipped} skipped");

            // 1) Try embedded thumbnail extraction
            TryExtractExifThumbnail(directories, result, fileStream);
            // The thumbnail step seeks the shared stream, so it runs while the stream is still
            // open. The XMP and XPKeywords items are appended after the raw tags, and their
            // boolean results are ignored here.
            TryAppendWlpgXmpMetadataItems(directories, result);
            TryAppendXpKeywordsTags(directories, result);

            // Decode once, reuse for lookup tags and person suggestions.
            var segments = GetNormalizedFolderSegments(imageFilePath);

            // Order matters: life events are matched first because
            // AddSuggestedPersonTagsFromSegments reads InferredFolderTags to decide whether any
            // life-event context exists. Events and locations come next, and each call skips tags
            // already present with the same type and name.
            AddLookupTagsFromSegments(segments, metadataLookupRepository.GetLifeEventsSorted(), TagType.LifeEvent, result, TagDesignation.SystemPublic);
            AddLookupTagsFromSegments(segments, metadataLookupRepository.GetEventsSorted(), TagType.Event, result, TagDesignation.SystemPublic);
            AddLookupTagsFromSegments(segments, metadataLookupRepository.GetNamedLocationsMapped(), TagType.Location, result, TagDesignation.SystemPublic);
            AddSuggestedPersonTagsFromSegments(segments, result);

            // Extract EXIF orientation for aspect ratio correction
            // EXIF Orientation tag (274): 1=Normal, 3=180°, 6=Rotate 90 CW, 8=Rotate 270 CW
            var exifDir = FindDirectory<ExifIfd0Directory>(directories);
            // TryGetInt32 leaves ExifOrientation unset when the tag is absent or unreadable, so
            // the stored value is only what the file carries.
            if (exifDir != null && exifDir.TryGetInt32(ExifDirectoryBase.TagOrientation, out var orientation))
            {
                result.ExifOrientation = orientation;
                Logger.LogDebug($"   🔄 EXIF orientation={orientation}");
            }

            // Success means the metadata pass finished; a missing thumbnail, keywords or folder
            // matches do not affect it.
            result.Success = true;
            result.IsValidImage = true;
            stopWatch.Stop();

            Logger.LogInformation($"✅ {stopWatch.ElapsedMilliseconds}ms, {result.MetaDataItems.Count} tags: {imageFilePath}");
        }
        catch (MetadataExtractor.ImageProcessingException ex)
        {
            // Unsupported or corrupt file format.
            // Mark invalid so the service skips it cleanly without an exception cascade.
            result.Success = false;
            // Setting IsValidImage false lets downstream code tell an unreadable format apart from
            // a file that parsed but has no tags.
            result.IsValidImage = false;
            stopWatch.Stop();
            Logger.LogWarning($"⚠️ Unsupported or corrupt file format {stopWatch.ElapsedMilliseconds}ms: {imageFilePath} — {ex.Message}");
        }
        catch (Exception ex)
        {
            // The file handle opened by the using declaration is already disposed when control
            // reaches this handler.
            result.Success = false;
            result.IsValidImage = false;
            stopWatch.Stop();
            Logger.LogError(ex, $"❌ FAILED {stopWatch.ElapsedMilliseconds}ms: {imageFilePath}");
        }

        return result;
    }

    /// <summary>
    /// Copies every non-blank XMP property whose key contains one of the fragments and returns
    /// whether any was found. Only the first XmpDirectory is used.
    /// </summary>
    private bool TryAppendWlpgXmpMetadataItems(IReadOnlyList<MetadataExtractor.Directory> directories, MetaDataResult result)
    {
        var xmpDirectory = FindDirectory<XmpDirectory>(directories);
        if (xmpDirectory == null)
            return false;

        var xmpProperties = xmpDirectory.GetXmpProperties();
        if (xmpProperties.Count <= 0)
            return false;

        var hasWlpgMetadata = false;
        foreach (var kvp in xmpProperties)
        {
            // Properties with a blank key or value are skipped, so a region entry with no value
            // adds no item and does not set the flag.
            if (string.IsNullOrWhiteSpace(kvp.Key) || string.IsNullOrWhiteSpace(kvp.Value))
                continue;

            var isWlpgKey = false;
            foreach (var fragment in WlpgXmpKeyFragments)
            {
                // Example: a key such as "MPRI:Regions" contains the fragment "MPRI:" and is
                // copied; the first matching fragment ends the inner loop.
                if (kvp.Key.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                {
                    isWlpgKey = true;
                    break;
                }
            }

            if (!isWlpgKey)
                continue;

            // The items keep their original XMP keys, so one file can add many items under this
            // group.
            hasWlpgMetadata = true;
            var item = new MetaDataItem
            {
                Group = "XMP-WLPG",
                Key = kvp.Key,
                Value = kvp.Value
            };
            result.MetaDataItems.Add(item);
        }

        if (hasWlpgMetadata)
        {
            // Logged once per file, no matter how many properties matched.
            Logger.LogDebug("   👤 WLPG metadata detected in XMP");

            // Add a small marker for easier downstream querying/reporting.
            if (!result.MetaDataItems.Any(item => item.Group == "WLPG" && item.Key == "HasWLPGMetadata"))
            {
                result.MetaDataItems.Add(new MetaDataItem
                {
                    Group = "WLPG",
                    Key = "HasWLPGMetadata",
                    Value = "true"
                });
            }
        }

        return hasWlpgMetadata;
    }


    /// <summary>
    /// Extracts XPKeywords from EXIF and stores one raw <see cref="MetaDataItem"/> per keyword.
    /// Returns <see langword="true"/> when valid keywords were extracted.
    /// </summary>
    private bool TryAppendXpKeywordsTags(IReadOnlyList<MetadataExtractor.Directory> directories, MetaDataResult result)
    {
        // Reads the raw EXIF value rather than its description so that the byte payload can be
        // decoded here.
        ArgumentNullException.ThrowIfNull(directories);
        ArgumentNullException.ThrowIfNull(result);

        var exifDirectory = FindDirectory<ExifIfd0Directory>(directories);
        if (exifDirectory == null)
            return false;

        var rawKeywordsObject = exifDirectory.GetObject(ExifDirectoryBase.TagWinKeywords);
        if (rawKeywordsObject == null)
            return false;

        // A null return means decoding threw; an empty string means the payload decoded to
        // nothing. The two cases are logged with different messages.
        var decodedKeywords = TryDecodeXpKeywordsValue(rawKeywordsObject);
        if (decodedKeywords == null)
        {
            Logger.LogDebug("   XPKeywords decode failed: malformed or unsupported payload.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(decodedKeywords))
        {
            Logger.LogDebug("   XPKeywords detected but empty after decode.");
            return false;
        }

        // Parsing trims, splits and removes case-insensitive duplicates, so a payload containing
        // only delimiters yields zero keywords.
        var parsedKeywords = ParseXpKeywords(decodedKeywords);
        if (parsedKeywords.Count == 0)
        {
            Logger.LogDebug("   XPKeywords payload present but no valid keywords extracted.");
            return false;
        }

        foreach (var keyword in parsedKeywords)
        {
            // Each keyword goes into two places: the XpKeywordTags list and a separate "EXIF-XP"
            // metadata item whose key repeats "XPKeywords".
            result.XpKeywordTags.Add(keyword);
            var item = new MetaDataItem
            {
                Group = "EXIF-XP",
                Key = "XPKeywords",
                Value = keyword
            };
            result.MetaDataItems.Add(item);
        }

        Logger.LogDebug($"   XPKeywords detected: extracted {parsedKeywords.Count} keyword tags.");

        return true;
    }

    /// <summary>
    /// A string is trimmed of nulls and whitespace. A byte array is decoded as UTF-16 little-endian
    /// (Encoding.Unicode) and cut at the first null character. Any other type falls back to
    /// ToString. Example: the bytes 61 00 62 00 00 00 decode to "ab" followed by a null, and the
    /// method returns "ab".
    /// </summary>
    public static string? TryDecodeXpKeywordsValue(object rawKeywordsObject)
    {
        ArgumentNullException.ThrowIfNull(rawKeywordsObject);

        if (rawKeywordsObject is string stringValue)
            return stringValue.Trim('\0', ' ', '\t', '\r', '\n');

        if (rawKeywordsObject is byte[] byteArray)
        {
            // An empty array gives an empty string rather than null, which the caller reports as
            // an empty payload, not as a decode failure.
            if (byteArray.Length == 0)
                return string.Empty;

            try
            {
                var decoded = System.Text.Encoding.Unicode.GetString(byteArray);
                var nullTerminator = decoded.IndexOf('\0');
                var candidate = nullTerminator >= 0 ? decoded[..nullTerminator] : decoded;
                return candidate.Trim();
            }
            catch (System.Text.DecoderFallbackException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        return rawKeywordsObject.ToString();
    }

    /// <summary>
    /// Splits on semicolons if the text contains any, otherwise on commas, trims each piece, drops
    /// blanks and removes duplicates case-insensitively while keeping the first spelling. Example:
    /// "Beach; sun;beach" gives ["Beach", "sun"], and "a,b;c" gives ["a,b", "c"] because the
    /// semicolon wins.
    /// </summary>
    public static List<string> ParseXpKeywords(string rawKeywords)
    {
        if (string.IsNullOrWhiteSpace(rawKeywords))
            return new List<string>();

        var delimiter = rawKeywords.Contains(';') ? ';' : ',';
        var segments = rawKeywords.Split(delimiter, StringSplitOptions.None);
        var uniqueKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<string>(segments.Length);

        foreach (var segment in segments)
        {
            var trimmed = segment.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
                continue;

            if (uniqueKeywords.Add(trimmed))
                normalized.Add(trimmed);
        }

        return normalized;
    }

    /// <summary>
    /// Parent-folder-inference stage. Matches the lookup entries from
    /// <see cref="MetadataLookupRepository"/> against the image's folder hierarchy.
    /// </summary>
    public Task AddLifeEventTagsFromFolderHierarchyAsync(string imageFilePath, MetaDataResult result)
    {
        // Blocking on the task is harmless here because the inner method is synchronous and
        // returns an already-completed task. These public wrappers recompute the folder segments
        // on every call.
        var lookupFile = metadataLookupRepository.GetLifeEventsLookup();
        AddLookupTagsFromFolderHierarchyAsync(imageFilePath, lookupFile.Entries, TagType.LifeEvent, result, TagDesignation.SystemPublic).GetAwaiter().GetResult();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same pattern as the life-event wrapper, using the events lookup file's entries.
    /// </summary>
    public Task AddEventTagsFromFolderHierarchyAsync(string imageFilePath, MetaDataResult result)
    {
        var lookupFile = metadataLookupRepository.GetEventsLookup();
        AddLookupTagsFromFolderHierarchyAsync(imageFilePath, lookupFile.Entries, TagType.Event, result, TagDesignation.SystemPublic).GetAwaiter().GetResult();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uses the mapped named-location list directly instead of a lookup file's Entries.
    /// </summary>
    public Task AddNamedLocationTagsFromFolderHierarchyAsync(string imageFilePath, MetaDataResult result)
    {
        var locationEntries = metadataLookupRepository.GetNamedLocationsMapped();
        AddLookupTagsFromFolderHierarchyAsync(imageFilePath, locationEntries, TagType.Location, result, TagDesignation.SystemPublic).GetAwaiter().GetResult();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Public entry point that recomputes segments per call; the ingestion path uses the
    /// pre-decoded-segments overload so each file pays for exactly one <c>DirectoryInfo</c> walk.
    /// </summary>
    public Task AddSuggestedPersonTagsFromFolderHierarchyAsync(string imageFilePath, MetaDataResult result)
    {
        // Result is checked before the folder walk so that a null argument fails before any path
        // work is done.
        ArgumentNullException.ThrowIfNull(result);
        var segments = GetNormalizedFolderSegments(imageFilePath);
        return AddSuggestedPersonTagsFromSegments(segments, result);
    }

    /// <summary>
    /// Tries the person patterns on each non-excluded folder segment, starting with the folder
    /// nearest the file. Each new name is recorded in three places: SuggestedPeople,
    /// InferredFolderTags and MetaDataItems.
    /// </summary>
    private Task AddSuggestedPersonTagsFromSegments(IReadOnlyList<(string OriginalSegment, string NormalizedSegment, int DistanceFromFile)> segments, MetaDataResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The null-coalescing makes the method usable on a result that did not come from
        // ExtractMetadata.
        result.MetaDataItems ??= new List<MetaDataItem>();
        result.InferredFolderTags ??= new List<FolderTagMatch>();
        result.SuggestedPeople ??= new List<PersonSuggestionMatch>();

        var patternFile = metadataLookupRepository.GetPersonSuggestionPatternsLookup();
        // With no excluded-token set in the pattern file, an empty set is used so that no segment
        // is excluded.
        var excludedTokens = patternFile.NormalizedExcludedTokens
                          ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Names are compared case-insensitively, so "Emma" and "emma" from two folders produce one
        // suggestion.
        var seenSuggestions = t_seenSuggestions ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        seenSuggestions.Clear();

        // Computed once before the loop, so only tags added before this call (the life-event
        // matches from ExtractMetadata) count as context.
        var hasLifeEventContext = result.InferredFolderTags.Any(tag => tag.TagType == TagType.LifeEvent);

        foreach (var (original, normalized, distanceFromFile) in segments)
        {
            // Skip excluded tokens
            if (excludedTokens.Contains(normalized))
                continue;

            // Excluded tokens are compared against the normalized segment, but the pattern itself
            // runs on the original segment.
            var suggestion = TryExtractPersonSuggestionFromFolderSegment(original, normalized, distanceFromFile, patternFile, hasLifeEventContext);

            // Segments are ordered from distance 0 upward, so when the same name appears at
            // several levels, the suggestion from the nearest folder is the one kept.
            if (suggestion != null && seenSuggestions.Add(suggestion.SuggestedPersonName))
            {
                result.SuggestedPeople.Add(suggestion);

                // The tag copies the confidence and distance from the suggestion and is always
                // public, with the TagType SuggestedPerson.
                var suggestedPersonTag = new FolderTagMatch
                {
                    CanonicalName = suggestion.SuggestedPersonName,
                    SourceFolderSegment = suggestion.SourceFolderSegment,
                    MatchKind = "person-pattern",
                    Confidence = suggestion.Confidence,
                    DistanceFromFile = suggestion.DistanceFromFile,
                    TagType = TagType.SuggestedPerson,
                    Designation = TagDesignation.SystemPublic,
                    IsPublic = true
                };
                result.InferredFolderTags.Add(suggestedPersonTag);

                var metadataItem = new MetaDataItem
                {
                    Group = "FolderInference",
                    Key = "SuggestedPerson",
                    Value = suggestion.SuggestedPersonName
                };
                result.MetaDataItems.Add(metadataItem);
            }
        }

        // Counts every suggestion on the result, including any that were already present before
        // this call.
        if (result.SuggestedPeople.Count > 0)
            Logger.LogDebug($"   Folder inference suggested {result.SuggestedPeople.Count} person tags from hierarchy.");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds a synthetic system tag for photos matching panorama aspect ratios.
    /// This runs before persistence so tags are saved through standard MetaDataItem/FolderTag flows.
    /// </summary>
    public Task AddPanoramaTagsAsync(ImageEntity photo, MetaDataResult metadata)
    {
        // Derives at most one panorama tag from the stored pixel dimensions and replaces any
        // panorama tag added earlier. The metadata item is updated in place rather than
        // duplicated.
        ArgumentNullException.ThrowIfNull(photo);
        ArgumentNullException.ThrowIfNull(metadata);

        metadata.InferredFolderTags ??= new List<FolderTagMatch>();
        metadata.MetaDataItems ??= new List<MetaDataItem>();

        var width = photo.Width;
        var height = photo.Height;

        // Zero or negative dimensions (for example, an image row whose size was never recorded)
        // skip tagging, and existing tags are left as they are.
        if (width <= 0 || height <= 0)
        {
            Logger.LogDebug($"   Panorama tagging skipped for image id={photo.Id}: invalid dimensions {width}x{height}.");
            return Task.CompletedTask;
        }

        // A null name means the ratio is ordinary; in that case any panorama tag already in the
        // list is also left untouched.
        var panoramaTagName = GetPanoramaTagName(width, height);

        if (string.IsNullOrWhiteSpace(panoramaTagName))
            return Task.CompletedTask;

        // Removing every known panorama name first means a changed ratio replaces the old tag
        // rather than adding a second one. This reassigns the list to a new instance.
        metadata.InferredFolderTags = metadata.InferredFolderTags
            .Where(tag => !PanoramaTagNames.All.Contains(tag.CanonicalName))
            .ToList();

        // Confidence is 1.0 because the tag comes from measured dimensions, and distance 0 places
        // it beside the file itself.
        var panoramaTag = new FolderTagMatch
        {
            CanonicalName = panoramaTagName,
            SourceFolderSegment = "ImageDimensions",
            MatchKind = "aspect-ratio",
            Confidence = 1.0,
            DistanceFromFile = 0,
            TagType = TagType.Custom,
            Designation = TagDesignation.SystemPublic,
            IsPublic = true
        };

        metadata.InferredFolderTags.Add(panoramaTag);

        // One metadata item per result; re-running updates its value rather than adding another
        // item.
        var existingMetadataItem = metadata.MetaDataItems
            .FirstOrDefault(item => item.Group == "AspectRatioInference" && item.Key == "PanoramaTag");

        if (existingMetadataItem == null)
        {
            var metadataItem = new MetaDataItem
            {
                Group = "AspectRatioInference",
                Key = "PanoramaTag",
                Value = panoramaTagName
            };

            metadata.MetaDataItems.Add(metadataItem);
        }
        else
        {
            existingMetadataItem.Value = panoramaTagName;
        }

        Logger.LogDebug($"   Panorama tagging applied for image id={photo.Id}: {panoramaTagName} ({width}x{height}).");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks are ordered from widest to narrowest. Example: 6000x2000 is 3.0 and gives
    /// PhotoUltraPanorama; 4000x1800 is about 2.22 and gives PhotoPanorama; 1000x2500 has an
    /// inverse ratio of 2.5 and gives PhotoVerticalPanorama; 4000x3000 gives null.
    /// </summary>
    private static string? GetPanoramaTagName(int width, int height)
    {
        if (width <= 0 || height <= 0)
            return null;

        var aspectRatio = width / (double)height;

        if (aspectRatio >= 3.0)
            return "PhotoUltraPanorama";

        if (aspectRatio >= 2.0)
            return "PhotoPanorama";

        // Reached only when the width-to-height ratio is below 2.0, so the horizontal and vertical
        // tags cannot both apply.
        var inverseAspectRatio = height / (double)width;

        if (inverseAspectRatio >= 2.0)
            return "PhotoVerticalPanorama";

        return null;
    }

    /// <summary>
    /// Used by the public wrappers; the ingestion path calls AddLookupTagsFromSegments directly
    /// with segments it has already computed.
    /// </summary>
    private Task AddLookupTagsFromFolderHierarchyAsync(
        string imageFilePath,
        IReadOnlyList<FolderTagLookupEntry> entries,
        TagType tagType,
        MetaDataResult result,
        TagDesignation defaultDesignation)
    {
        var segments = GetNormalizedFolderSegments(imageFilePath);
        return AddLookupTagsFromSegments(segments, entries, tagType, result, defaultDesignation);
    }

    /// <summary>
    /// Adds each lookup match whose (TagType, CanonicalName) pair is not yet in InferredFolderTags,
    /// and mirrors each one as a "FolderInference" metadata item keyed by the tag type name.
    /// </summary>
    private Task AddLookupTagsFromSegments(
        IReadOnlyList<(string OriginalSegment, string NormalizedSegment, int DistanceFromFile)> segments,
        IReadOnlyList<FolderTagLookupEntry> entries,
        TagType tagType,
        MetaDataResult result,
        TagDesignation defaultDesignation)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(result);

        result.MetaDataItems ??= new List<MetaDataItem>();
        result.InferredFolderTags ??= new List<FolderTagMatch>();

        var matches = FindFolderHierarchyTagMatches(segments, entries, tagType, defaultDesignation);
        if (matches.Count == 0)
            return Task.CompletedTask;

        // Rebuilt from the current tag list on every call, so duplicates are caught across the
        // separate life-event, event and location calls on the same result.
        var existingTagKeys = t_existingTagKeys ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        existingTagKeys.Clear();
        foreach (var existingTag in result.InferredFolderTags)
            existingTagKeys.Add($"{existingTag.TagType}:{existingTag.CanonicalName}");

        foreach (var match in matches)
        {
            var key = $"{match.TagType}:{match.CanonicalName}";
            // The key compares names case-insensitively and includes the type, so the same name
            // can appear once as an Event and once as a Location.
            if (existingTagKeys.Add(key))
            {
                result.InferredFolderTags.Add(match);

                var metadataItem = new MetaDataItem
                {
                    Group = "FolderInference",
                    Key = tagType.ToString(),
                    Value = match.CanonicalName
                };

                result.MetaDataItems.Add(metadataItem);
            }
        }

        // matches.Count includes matches skipped as duplicates, so the logged number can be larger
        // than the number of items added.
        Logger.LogDebug($"   Folder inference extracted {matches.Count} {tagType} tags.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Walks the folder hierarchy upward from the image, returning each folder name with its
    /// normalized form and its distance from the file.
    /// </summary>
    internal static IReadOnlyList<(string OriginalSegment, string NormalizedSegment, int DistanceFromFile)> GetNormalizedFolderSegments(string imageFilePath)
    {
        // Returns one entry per non-blank folder name, from the file's own folder upward, with
        // distance 0 for the nearest folder. Example: "/photos/2020/Wedding/img.jpg" gives Wedding
        // at 0, 2020 at 1 and photos at 2, followed by any further parents.
        if (string.IsNullOrWhiteSpace(imageFilePath))
            return Array.Empty<(string OriginalSegment, string NormalizedSegment, int DistanceFromFile)>();

        var directoryPath = Path.GetDirectoryName(imageFilePath);
        if (string.IsNullOrWhiteSpace(directoryPath))
            return Array.Empty<(string OriginalSegment, string NormalizedSegment, int DistanceFromFile)>();

        var segments = new List<(string OriginalSegment, string NormalizedSegment, int DistanceFromFile)>();
        var directoryInfo = new DirectoryInfo(directoryPath);
        var distanceFromFile = 0;

        while (directoryInfo != null)
        {
            var originalSegment = directoryInfo.Name;
            if (string.IsNullOrWhiteSpace(originalSegment))
            {
                // A blank name is skipped without incrementing the distance, so distances count
                // only the segments that are kept.
                directoryInfo = directoryInfo.Parent;
                continue;
            }

            var normalizedSegment = NormalizeFolderSegment(originalSegment);
            segments.Add((originalSegment, normalizedSegment, distanceFromFile));

            directoryInfo = directoryInfo.Parent;
            distanceFromFile++;
        }

        return segments;
    }

    internal static string NormalizeFolderSegment(string folderSegment)
        => FolderSegmentNormalizer.Normalize(folderSegment);

    /// <summary>
    /// For each lookup entry, finds its best-scoring segment and returns at most one match per
    /// canonical name. The output follows the order of the entries. Matches are tried in this
    /// order: alias (0.95), canonical name (0.92), then include regex (0.82). A segment that
    /// matches any exclude regex is ignored for that entry.
    /// </summary>
    internal static List<FolderTagMatch> FindFolderHierarchyTagMatches(
        IReadOnlyList<(string OriginalSegment, string NormalizedSegment, int DistanceFromFile)> segments,
        IReadOnlyList<FolderTagLookupEntry> entries,
        TagType tagType,
        TagDesignation defaultDesignation)
    {
        var foundMatches = new List<FolderTagMatch>();
        // When two entries share a canonical name (ignoring case), only the match from the earlier
        // entry in the list is kept.
        var seenCanonicalNames = t_seenCanonicalNames ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        seenCanonicalNames.Clear();

        foreach (var entry in entries)
        {
            // Prefers the precomputed normalized name and normalizes the canonical name on the fly
            // only when that is missing.
            var canonicalNormalized = !string.IsNullOrEmpty(entry.NormalizedCanonicalName)
                ? entry.NormalizedCanonicalName
                : NormalizeFolderSegment(entry.CanonicalName);
            var aliases = entry.NormalizedAliases;
            var includeRegexes = entry.CompiledIncludeRegex;
            var excludeRegexes = entry.CompiledExcludeRegex;

            FolderTagMatch? bestMatch = null;

            foreach (var segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment.NormalizedSegment))
                    continue;

                // Exclusions match on either the original or the normalized form.
                var isExcluded = false;
                // An exclusion applies only to the current entry and segment; the same segment can
                // still match other entries.
                foreach (var excludeRegex in excludeRegexes)
                {
                    if (excludeRegex.IsMatch(segment.OriginalSegment) || excludeRegex.IsMatch(segment.NormalizedSegment))
                    {
                        isExcluded = true;
                        break;
                    }
                }
                if (isExcluded)
                    continue;

                string matchKind = string.Empty;
                double baseConfidence = 0.0;

                // Alias match first, then canonical name, then include patterns.
                var matchedAlias = false;
                // Aliases are compared for exact, case-insensitive equality with the normalized
                // segment; partial matches do not count.
                for (var i = 0; i < aliases.Count; i++)
                {
                    if (string.Equals(aliases[i], segment.NormalizedSegment, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedAlias = true;
                        break;
                    }
                }

                if (matchedAlias)
                {
                    matchKind = "alias";
                    baseConfidence = 0.95;
                }
                else if (string.Equals(canonicalNormalized, segment.NormalizedSegment, StringComparison.OrdinalIgnoreCase))
                {
                    matchKind = "canonical";
                    baseConfidence = 0.92;
                }
                else
                {
                    for (var r = 0; r < includeRegexes.Length; r++)
                    {
                        if (includeRegexes[r].IsMatch(segment.OriginalSegment) || includeRegexes[r].IsMatch(segment.NormalizedSegment))
                        {
                            matchKind = "regex";
                            baseConfidence = 0.82;
                            break;
                        }
                    }
                }

                // An empty matchKind means no alias, canonical name or include pattern matched
                // this segment.
                if (string.IsNullOrWhiteSpace(matchKind))
                    continue;

                // Proximity confidence — folder closer to the photo file boosts confidence.
                var proximityBoost = Math.Max(0.0, 0.12 - segment.DistanceFromFile * 0.02);
                // Example: an alias at distance 0 scores 0.95 + 0.12, clamped to 0.99; a canonical
                // match at distance 2 scores 0.92 + 0.08, also clamped to 0.99; a regex match at
                // distance 3 scores 0.82 + 0.06 = 0.88. At distance 6 or more the boost is zero.
                var confidence = Math.Clamp(baseConfidence + proximityBoost, 0.0, 0.99);

                // Public entries are always SystemPublic; non-public entries take the designation
                // the caller supplies.
                var candidateMatch = new FolderTagMatch
                {
                    CanonicalName = entry.CanonicalName,
                    SourceFolderSegment = segment.OriginalSegment,
                    MatchKind = matchKind,
                    Confidence = confidence,
                    DistanceFromFile = segment.DistanceFromFile,
                    TagType = tagType,
                    Designation = entry.IsPublic ? TagDesignation.SystemPublic : defaultDesignation,
                    IsPublic = entry.IsPublic
                };

                // The first matching segment starts the running best; later segments replace it
                // only with higher confidence, or with equal confidence and a smaller distance.
                if (bestMatch == null)
                {
                    bestMatch = candidateMatch;
                    continue;
                }

                if (candidateMatch.Confidence > bestMatch.Confidence)
                {
                    bestMatch = candidateMatch;
                    continue;
                }

                // The tolerance treats clamped scores such as 0.99 and 0.99 as equal. Because
                // segments arrive in ascending distance, a tie usually keeps the earlier, nearer
                // segment.
                if (Math.Abs(candidateMatch.Confidence - bestMatch.Confidence) < 0.0001 &&
                    candidateMatch.DistanceFromFile < bestMatch.DistanceFromFile)
                {
                    bestMatch = candidateMatch;
                }
            }

            // An entry with no matching segment contributes nothing.
            if (bestMatch != null && seenCanonicalNames.Add(bestMatch.CanonicalName))
                foundMatches.Add(bestMatch);
        }

        return foundMatches;
    }

    /// <summary>
    /// Returns a suggestion from the first pattern entry, in list order, that matches and passes
    /// its checks, or null. Confidence is the entry's base value plus a boost of 0.1 − 0.02 ×
    /// distance. Example: a base of 0.7 at distance 1 gives 0.78.
    /// </summary>
    internal static PersonSuggestionMatch? TryExtractPersonSuggestionFromFolderSegment(
        string originalSegment,
        string normalizedSegment,
        int distanceFromFile,
        PersonSuggestionPatternFile patternFile,
        bool hasLifeEventContext)
    {
        if (string.IsNullOrWhiteSpace(normalizedSegment))
            return null;

        foreach (var entry in patternFile.Entries ?? new List<PersonSuggestionPatternEntry>())
        {
            // Entries without a compiled regex are skipped rather than failing the whole lookup.
            if (entry.CompiledRegex == null)
                continue;

            // Match against the ORIGINAL segment (not normalized)
            // This preserves apostrophes and other punctuation in child names
            var match = entry.CompiledRegex.Match(originalSegment);
            if (!match.Success)
                continue;

            // A group name that the regex does not define gives an unsuccessful group, so such an
            // entry is skipped instead of throwing.
            var personGroup = match.Groups[entry.ExtractedPersonGroupName];
            if (!personGroup.Success)
                continue;

            var extractedPerson = personGroup.Value.Trim();
            if (string.IsNullOrWhiteSpace(extractedPerson))
                continue;

            // Checked after the regex match, so an entry that needs context is skipped only when
            // it would otherwise have produced a name.
            if (entry.RequiresLifeEventContext && !hasLifeEventContext)
                continue;

            int? extractedAge = null;
            var ageGroup = match.Groups[entry.ExtractedAgeGroupName];
            // An age group that fails to parse leaves ExtractedAge null without rejecting the
            // suggestion.
            if (ageGroup.Success && int.TryParse(ageGroup.Value, out var parsedAge))
                extractedAge = parsedAge;

            string? inferredLifeEventName = null;
            // The event group name is fixed as "event", unlike the person and age group names,
            // which come from the entry.
            var eventGroup = match.Groups["event"];
            if (eventGroup.Success && !string.IsNullOrWhiteSpace(eventGroup.Value))
                inferredLifeEventName = eventGroup.Value.Trim();

            // The boost is smaller than the one used for lookup tags (0.1 versus 0.12); it reaches
            // zero at distance 5 and beyond.
            var proximityBoost = Math.Max(0.0, 0.1 - distanceFromFile * 0.02);
            var confidence = Math.Clamp(entry.Confidence + proximityBoost, 0.0, 0.99);

            return new PersonSuggestionMatch
            {
                SuggestedPersonName = extractedPerson,
                SourceFolderSegment = originalSegment,
                PatternName = entry.PatternName,
                Confidence = confidence,
                DistanceFromFile = distanceFromFile,
                ExtractedAge = extractedAge,
                InferredLifeEventName = inferredLifeEventName
            };
        }

        return null;
    }

    /// <summary>
    /// Reads an already-present EXIF thumbnail from the stream held by the metadata pass
    /// and saves it to the thumbnails directory. No image codec is invoked.
    /// </summary>
    private void TryExtractExifThumbnail(
        IReadOnlyList<MetadataExtractor.Directory> directories,
        MetaDataResult result,
        Stream sharedStream)
    {
        // Needs the thumbnail directory, a resolvable file offset, a positive length and a
        // configured thumbnails folder; if any is missing it returns without changing the result.
        var thumbDirectory = FindDirectory<ExifThumbnailDirectory>(directories);
        if (thumbDirectory == null)
            return;

        // Get the MetadataExtractor's native offset for the thumbnail inside the file.
        // This is typically tag 0x0201 (513).
        var thumbOffset = GetAdjustedThumbnailOffset(thumbDirectory, sharedStream);
        // Null means the offset tag is absent or no Exif header was found near the start of the
        // file.
        if (!thumbOffset.HasValue)
            return;

        // Get thumbnail length (tag 0x0202 = 514).
        var lengthObj = thumbDirectory.GetObject(514);
        if (lengthObj == null)
            return;

        // Convert.ToInt32 throws on a value out of range, and that exception is not caught at this
        // level but in ExtractMetadata.
        var thumbnailLength = Convert.ToInt32(lengthObj);
        if (thumbnailLength <= 0)
            return;

        // The output folder comes from a static setting; when it is empty, the thumbnail is not
        // extracted.
        if (string.IsNullOrEmpty(LiveGallerySettings.Directory_Thumbnails))
            return;

        try
        {
            // Read thumbnail bytes via the shared FileStream — no second open needed.
            var pooled = ArrayPool<byte>.Shared.Rent(thumbnailLength);
            // The rented array may be longer than requested, so only the first thumbnailLength
            // bytes are used.
            try
            {
                // Point to where the thumbnail starts in the source file
                sharedStream.Seek(thumbOffset.Value, SeekOrigin.Begin);
                // Read only the declared thumbnail length into the pooled buffer.
                int bytesRead = sharedStream.Read(pooled, 0, thumbnailLength);

                // A single Read call that returns fewer bytes than declared, for example because
                // the data runs past the end of the file, skips the thumbnail.
                if (bytesRead != thumbnailLength)
                    return;

                // Scan for the first sequential 0xFF 0xD8 (JPEG SOI Header)
                int realSoiIndex = -1;
                // Stops one byte short of the end so that pooled[i + 1] stays inside the bytes
                // actually read.
                for (int i = 0; i < (bytesRead - 1); i++)
                {
                    if (pooled[i] == 0xFF && pooled[i + 1] == 0xD8)
                    {
                        realSoiIndex = i;
                        break;
                    }
                }

                // Without an SOI marker the bytes are not written to disk, and
                // HasValidExifThumbnail keeps its previous value.
                if (realSoiIndex < 0)
                {
                    // No JPEG data found — bail out cleanly
                    return;
                }

                // Slice from the SOI marker so the data saved to disk is a standalone JPEG.
                byte[] actualData = pooled.AsSpan(realSoiIndex, bytesRead - realSoiIndex).ToArray();
                // Example: 5000 bytes read with SOI at index 2 give a saved file and a recorded
                // size of 4998 bytes.
                int trueLength = bytesRead - realSoiIndex;

                // Ensure directory exists
                if (!System.IO.Directory.Exists(LiveGallerySettings.Directory_Thumbnails))
                    System.IO.Directory.CreateDirectory(LiveGallerySettings.Directory_Thumbnails);

                // Generate a unique filename
                var fileName = $"Exif_{Guid.NewGuid()}.jpg";
                // A fresh GUID per file keeps names unique, so re-ingesting the same image writes
                // another thumbnail file.
                var targetFile = Path.Combine(LiveGallerySettings.Directory_Thumbnails, fileName);

                // The file is written before the dimensions are known; a failure after this point
                // leaves the file on disk and is only logged.
                File.WriteAllBytes(targetFile, actualData);

                // We can do a quick check to see if the thumbnail has a known width/height
                // from the EXIF or directory
                int width = 0, height = 0;

                // Width and height tags from the thumbnail directory are preferred; the JPEG
                // header is scanned only when either is missing or zero.
                var oWidth = thumbDirectory.GetObject(ExifDirectoryBase.TagImageWidth);
                var oHeight = thumbDirectory.GetObject(ExifDirectoryBase.TagImageHeight);

                if (oWidth != null) width = Convert.ToInt32(oWidth);
                if (oHeight != null) height = Convert.ToInt32(oHeight);

                // If Exif width/height is missing, a faster approach is just to peer
                // the header bytes of the thumbnail image.
                if (width == 0 || height == 0)
                    TryReadJpegDimensions(actualData, out width, out height);

                // Hash reuses the parent's path-and-time FileHash, which links the thumbnail to
                // its source file.
                result.ExifThumbnail = new ThumbnailItem
                {
                    DateCreatedUtc = DateTime.UtcNow,
                    FileName = fileName,
                    Hash = result.FileHash, // match parent file
                    Height = height,
                    Width = width,
                    FileSizeBytes = trueLength,
                    Format = ".jpg",
                    IsExif = true
                };

                // Add to specific result flag
                result.HasValidExifThumbnail = true;
                Logger.LogDebug($"   EXIF thumbnail extracted: {fileName} ({width}x{height}, {trueLength} bytes)");
            }
            finally
            {
                // Runs on every path, including the early returns inside the try, so the pooled
                // buffer is returned.
                ArrayPool<byte>.Shared.Return(pooled);
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged as a warning and leaves the rest of the metadata result valid.
            result.HasValidExifThumbnail = false;
            Logger.LogWarning($"Failed to save EXIF thumbnail for {result.FullPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Helper to extract JPEG dimensions purely via header scanning.
    /// </summary>
    private static bool TryReadJpegDimensions(ReadOnlySpan<byte> data, out int width, out int height)
    {
        // Looks for the first FF byte followed by an SOF marker code and reads the big-endian
        // height at offsets 5–6 and width at 7–8. These follow the two-byte length and the
        // one-byte precision. Example: FF C0 00 11 08 00 78 00 A0 gives a height of 120 and a
        // width of 160.
        width = 0;
        height = 0;

        for (int i = 0; i < data.Length - 1; i++)
        {
            if (data[i] == 0xFF)
            {
                byte marker = data[i + 1];

                // SOF0 to SOF15 (excluding DHT 0xFFC4, JPG 0xFFC8, DAC 0xFFCC)
                if ((marker >= 0xC0 && marker <= 0xC3) || (marker >= 0xC5 && marker <= 0xC7) ||
                    (marker >= 0xC9 && marker <= 0xCB) || (marker >= 0xCD && marker <= 0xCF))
                {
                    // Requires all eight following bytes; an SOF near the end of the buffer is
                    // ignored and the scan continues.
                    if (i + 8 < data.Length)
                    {
                        height = (data[i + 5] << 8) | data[i + 6];
                        width = (data[i + 7] << 8) | data[i + 8];
                        return width > 0 && height > 0;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// MD5 on path+mod-ticks — a change-detection key, not a security hash. Short inputs are
    /// encoded on the stack; longer ones use a pooled buffer.
    /// </summary>
    private static string ComputeFileHash(string fileName)
    {
        // Touching the file or moving it changes the key even when the content is the same; a
        // content-based hash is computed separately by ComputeImageHashesAsync.
        var fi = new FileInfo(fileName);
        var contentHash = $"{fi.FullName}_{fi.LastWriteTimeUtc.Ticks}";

        var maxByteCount = System.Text.Encoding.UTF8.GetMaxByteCount(contentHash.Length);
        // UTF-8's maximum byte count is (length + 1) × 3, so strings of up to 511 characters are
        // encoded on the stack.
        if (maxByteCount <= 512 + 1024) // 1536 bytes on the stack at most
        {
            Span<byte> bytes = stackalloc byte[maxByteCount];
            var written = System.Text.Encoding.UTF8.GetBytes(contentHash.AsSpan(), bytes);
            Span<byte> hash = stackalloc byte[MD5.HashSizeInBytes];
            MD5.HashData(bytes[..written], hash);
            return Convert.ToBase64String(hash);
        }

        // Only the first written bytes are hashed, because the rented array may be longer than
        // requested.
        var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(maxByteCount);
        try
        {
            var written = System.Text.Encoding.UTF8.GetBytes(contentHash.AsSpan(), rented);
            Span<byte> hash = stackalloc byte[MD5.HashSizeInBytes];
            MD5.HashData(rented.AsSpan(0, written), hash);
            return Convert.ToBase64String(hash);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>
    /// Computes two content-fingerprint hashes in one call:
    ///   ContentHash       — SHA-256 of raw file bytes, base64-encoded
    ///   PerceptualDHash   — 64-bit dHash: resize 9×8, compare adjacent pixels per row
    /// </summary>
    internal static async Task<(string? ContentHash, ulong PerceptualDHash)> ComputeImageHashesAsync(string path, CancellationToken ct = default)
    {
        // A missing file gives (null, 0). A decode failure still keeps the SHA-256 value and
        // leaves the dHash at 0, so 0 cannot tell "no hash" apart from a real all-zero hash.
        var fi = new FileInfo(path);
        if (!fi.Exists) return (null, 0);

        string? contentHash = null;
        ulong perceptual = 0;

        // SHA-256 streams over the file, so no buffer sized to the whole file is needed.
        await using (var hashStream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true))
        {
            // The digest covers every byte of the file, so a change to metadata alone also changes
            // the content hash.
            using var sha256 = SHA256.Create();
            var shaBytes = await sha256.ComputeHashAsync(hashStream, ct).ConfigureAwait(false);
            contentHash = Convert.ToBase64String(shaBytes);
        }

        // Decoding is done by ImageSharp; formats it cannot load only log a warning, and the
        // content hash is still returned.
        try
        {
            using var img = await Image.LoadAsync<Rgba32>(path, ct).ConfigureAwait(false);
            // Resizes to 9 columns by 8 rows without keeping the aspect ratio, giving eight rows
            // of nine pixels for the 64 comparisons.
            img.Mutate(ctx => ctx.Resize(9, 8));
            perceptual = ComputeDHash(img);
        }
        catch (Exception ex)
        {
            LiveGalleryLogger.Instance?.LogWarning($"dHash failed for {path}: {ex.Message}");
        }

        return (contentHash, perceptual);
    }

    /// <summary>
    /// Bit y*8 + (x−1) is set when pixel x is brighter than pixel x−1 in row y. Example: a row
    /// whose grayscale rises left to right sets all eight bits of that row's byte; a flat image
    /// gives 0.
    /// </summary>
    private static ulong ComputeDHash(Image<Rgba32> image)
    {
        ulong hash = 0;
        for (int y = 0; y < 8; y++)
        {
            float left = GetGrayscale(image[0, y]);
            for (int x = 1; x < 9; x++)
            {
                float right = GetGrayscale(image[x, y]);
                if (right > left) hash |= (1UL << (y * 8 + (x - 1)));
                left = right;
            }
        }
        return hash;
    }

    /// <summary>
    /// The thumbnail offset (tag 513) counts from the TIFF header inside the Exif APP1 segment;
    /// this returns it as a file position, or null when the tag or the Exif header is missing.
    /// </summary>
    private static int? GetAdjustedThumbnailOffset(ExifThumbnailDirectory directory, Stream stream)
    {
        // Adds the TIFF header position to the tag's offset. Example: a file that starts FF D8 FF
        // E1, then a two-byte length, then "Exif\0\0" at index 6 has its TIFF header at 12, so an
        // offset of 256 becomes file position 268.
        if (!directory.TryGetInt32(ExifThumbnailDirectory.TagThumbnailOffset, out int offset))
            return null;

        long position = stream.Position;
        try
        {
            stream.Seek(0, SeekOrigin.Begin);
            // Only the first 64 KiB are searched, and only the first "Exif\0\0" found is used.
            var head = new byte[(int)Math.Min(stream.Length, 65536)];
            int read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            int exifHeader = head.AsSpan(0, read).IndexOf("Exif\0\0"u8);
            return exifHeader < 0 ? null : exifHeader + 6 + offset;
        }
        finally
        {
            // Restores the caller's position even if reading throws, so the shared stream is left
            // where it was found.
            stream.Seek(position, SeekOrigin.Begin);
        }
    }

    /// <summary>The first directory of the given kind, or null.</summary>
    private static T? FindDirectory<T>(IEnumerable<MetadataExtractor.Directory> directories) where T : MetadataExtractor.Directory
        => directories.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Weighted sum of the channels; the weights add to 1, so the result stays between 0 and 255.
    /// </summary>
    private static float GetGrayscale(Rgba32 pixel) => 0.299f * pixel.R + 0.587f * pixel.G + 0.114f * pixel.B;

    /// <summary>
    /// Processes items one after another and stops early when cancellation is requested between
    /// items. An item whose processing throws is logged and gives no result. Everything finished so
    /// far is saved in the finally block.
    /// </summary>
    public override async Task<IEnumerable<IPhotoProcessingResult>> DoWorkAsync(List<ImageEntity> workItems)
    {
        var results = new List<IPhotoProcessingResult>();

        try
        {
            foreach (var workItem in workItems)
            {
                // Cancellation is checked only between items, so an item already in progress runs
                // to completion before the loop stops.
                if (CancellationToken.IsCancellationRequested)
                {
                    Logger.LogInformation($"[{nameof(MetaDataService)}] Cancellation requested after {results.Count} completed items — flushing.");
                    break;
                }

                try
                {
                    var result = await ProcessWorkItemAsync(workItem, CancellationToken).ConfigureAwait(false);
                    // The timer is stopped before the result is added, so the recorded time
                    // excludes the batch save.
                    result.StopProcessingTimer();
                    results.Add(result);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Error processing image ID={workItem.Id} Path={workItem.FullPath}: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            Logger.LogInformation($"[{nameof(MetaDataService)}] OperationCanceledException — {results.Count} completed items will be banked.");
        }
        finally
        {
            // Write results to DB — even if cancelled mid-batch.
            if (results.Count > 0)
            {
                Logger.LogInformation($"[{nameof(MetaDataService)}] Flushing {results.Count} completed results to database...");
                try
                {
                    // CancellationToken.None ensures the same cancellation that stopped the loop
                    // cannot also abort the save of finished items.
                    await SaveResultsAsync(results, CancellationToken.None).ConfigureAwait(false);
                    Logger.LogInformation($"[{nameof(MetaDataService)}] Successfully banked {results.Count} results.");
                }
                catch (Exception flushEx)
                {
                    // A failed save is logged but not rethrown, so the caller still receives the
                    // results.
                    Logger.LogError(flushEx, $"[{nameof(MetaDataService)}] Failed to flush {results.Count} results after cancellation.");
                }
            }
        }

        // The returned list is the same whether or not the save succeeded, and it is empty when
        // the batch was empty.
        return results;
    }

}
