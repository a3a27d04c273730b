/*
 * Saves batches of metadata worker results to the image database, then forwards them downstream.
 * While holding the shared write semaphore, one context loads the target images with their
 * metadata and thumbnails, plus the tags and image tag links. It builds lookup tables from these
 * and applies each result in turn: metadata upsert, GPS and capture date, keyword and folder tags,
 * dimensions corrected for orientation, hashes, face confidence, validity and the EXIF thumbnail.
 * A single SaveChangesAsync commits everything before the lock is released. Only after that are
 * the applied results passed to AddImageProcessingServiceResultToEntityAsync.
 */
using SyreTo.Core.Configuration;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;

namespace SyreTo.Core.DataBase;

public partial class DatabaseService
{
    #region public

    /// <summary>
    /// Handles MetaData worker results from the process queue.
    /// Saves data to database and forwards the processed results.
    /// Follows same pattern as other worker results.
    /// </summary>
    public async Task<int> HandleMetaDataResultAsync(List<MetaDataResult> metaDataResults, CancellationToken cancellationToken)
    {
        // A null list throws, while an empty list returns 0 without taking the lock or opening a
        // context.
        ArgumentNullException.ThrowIfNull(metaDataResults);

        if (metaDataResults.Count == 0)
            return 0;

        // Set from processedResults.Count just before the lock is released. It counts applied
        // results, so two results for the same image count twice.
        int savedCount = 0;
        List<IPhotoProcessingResult> processedResults = [];

        _liveGalleryLogger.LogDebug($"[MetaData] HandleMetaDataResultAsync: received {metaDataResults.Count} results");

        #region save to db
        // The write semaphore is held for the whole load, modify and save cycle, so no other write
        // can change these rows between the reads and SaveChangesAsync. The context is created
        // inside the lock and disposed before the lock is released.
        await using (await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken))
        using (var dbContext = _dbContextFactory.CreateDbContext())
        {
            // Null results are dropped here and skipped again in the loop. Distinct keeps the IN
            // list small when several results target the same image.
            var imageIds = metaDataResults
                .Where(r => r != null)
                .Select(r => r.WorkItemId)
                .Distinct()
                .ToList();

            // SplitQuery avoids the Cartesian product produced by stacking multiple collection Include() navigations.
            var existingImages = await dbContext.ImageEntities
                .Include(i => i.MetadataItems)
                .Include(i => i.ThumbnailItems)
                .AsSplitQuery()
                .Where(i => imageIds.Contains(i.Id))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Custom user-created tags are matched by name alone, so an XP keyword reuses an
            // existing tag whatever its casing.
            var existingCustomTags = await dbContext.Tags
                .Where(tag => tag.Designation == TagDesignation.UserCreated && tag.TagType == TagType.Custom)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Any tag whose Designation is not UserCreated counts as a system tag. These are
            // matched on type plus name, so folder tags never collide with user keywords.
            var existingSystemTags = await dbContext.Tags
                .Where(tag => tag.Designation != TagDesignation.UserCreated)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // The dictionary is case-insensitive, so "Beach" and "beach" map to one tag.
            // ToDictionary throws if two stored custom tags differ only by case.
            var customTagsByName = existingCustomTags
                .ToDictionary(tag => tag.Name, StringComparer.OrdinalIgnoreCase);
            // The key is "{TagType}:{Name}", so two system tags with the same name but different
            // types stay separate.
            var systemTagsByTypeAndName = existingSystemTags
                .ToDictionary(tag => $"{tag.TagType}:{tag.Name}", StringComparer.OrdinalIgnoreCase);
            // Every image tag link is loaded, not just those for this batch. The set below must
            // know every (TagId, EntityId) pair that already exists.
            var existingTagLinks = await dbContext.TaggedEntities
                .Where(link => link.EntityType == TaggedEntityType.Image)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // The set only covers links to tags that already have database ids. Add returning
            // false is the duplicate check used further down.
            var existingTagLinkKeys = existingTagLinks
                .Select(link => (link.TagId, link.EntityId))
                .ToHashSet();
            var imagesById = existingImages.ToDictionary(i => i.Id);

            // Missing IDs are counted only for logging. Their results are skipped silently in the
            // loop and left out of savedCount.
            int notFoundCount = imageIds.Count(id => !imagesById.ContainsKey(id));
            if (notFoundCount > 0)
                _liveGalleryLogger.LogWarning($"[MetaData] HandleMetaDataResultAsync: {notFoundCount}/{imageIds.Count} image IDs not found in DB — results will be skipped for those IDs.");
            else
                _liveGalleryLogger.LogDebug($"[MetaData] HandleMetaDataResultAsync: all {imageIds.Count} IDs resolved in DB");

            // ── Process each result ──────────────────────────────────────────
            foreach (var result in metaDataResults)
            {
                if (result == null)
                    continue;

                if (!imagesById.TryGetValue(result.WorkItemId, out var imageEntity))
                    continue;

                // Written unconditionally, so the latest result for an image decides this flag.
                imageEntity.HasValidExifThumbnail = result.HasValidExifThumbnail;

                // Without metadata items, the metadata upsert, GPS and date extraction are
                // skipped, and earlier values on the entity stay as they are.
                if (result.MetaDataItems?.Any() == true)
                {
                    // Delta-upsert: attach incoming metadata to imageEntity and let EF Core INSERT new rows,
                    // UPDATE changed ones rather than DELETE-then-INSERT on every scan.
                    var existingByKey = imageEntity.MetadataItems
                        .ToDictionary(m => (m.Group, m.Key), m => m);

                    // Items are matched on the (Group, Key) pair. ToDictionary above throws if the
                    // loaded metadata already holds two rows with the same pair.
                    foreach (var item in result.MetaDataItems)
                    {
                        // The foreign key is set on every incoming item, even though only new
                        // items are attached. This ties any added row to the right image.
                        item.ImageEntityId = result.WorkItemId;
                        var key = (item.Group, item.Key);

                        // An existing row is kept and only its Value changes. EF Core then issues
                        // an UPDATE only when the value actually differs.
                        if (existingByKey.TryGetValue(key, out var existing))
                        {
                            // Update in-place only when the value changed
                            if (existing.Value != item.Value)
                                existing.Value = item.Value;
                        }
                        else
                        {
                            // New items go through the navigation collection, so EF Core inserts
                            // them on save. Recording them in existingByKey makes a repeated
                            // (Group, Key) later in the same result update this item instead of
                            // adding a second one.
                            imageEntity.MetadataItems.Add(item);
                            existingByKey[key] = item;
                        }
                    }

                    // GPS coordinates
                    var latitudeProp = result.MetaDataItems.FirstOrDefault(p => p.Key == "GPS Latitude");
                    // The lookup is by Key only, ignoring Group, and takes the first match.
                    // Coordinates are written only when both latitude and longitude exist.
                    var longitudeProp = result.MetaDataItems.FirstOrDefault(p => p.Key == "GPS Longitude");

                    if (latitudeProp != null && longitudeProp != null)
                    {
                        imageEntity.Latitude = GeoUtil.ParseCoordinateString(latitudeProp.Value);
                        imageEntity.Longitude = GeoUtil.ParseCoordinateString(longitudeProp.Value);
                    }

                    // Date taken - try multiple common EXIF keys in priority order.
                    for (int i = 0; i < DateCreatedMetaDataKeys.Length; i++)
                    {
                        // Keys are tried in array order, and the first one whose value parses
                        // wins. For example, "2021:03:04 10:20:30" matches the EXIF colon format
                        // exactly. If no key parses, DateImageCreated keeps its previous value.
                        var dateProp = result.MetaDataItems.FirstOrDefault(p => p.Key == DateCreatedMetaDataKeys[i]);
                        // The fallback TryParse uses the current culture, so it accepts other date
                        // layouts than the strict EXIF pattern.
                        if (dateProp != null && (DateTime.TryParseExact(dateProp.Value, "yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate)
                            || DateTime.TryParse(dateProp.Value, out parsedDate)))
                        {
                            imageEntity.DateImageCreated = parsedDate;
                            break;
                        }
                    }
                }

                // XpKeywordTags is read without a null check, so results must supply an empty
                // collection rather than null.
                if (result.XpKeywordTags.Count > 0)
                {
                    var utcNow = DateTime.UtcNow;

                    foreach (var tagName in result.XpKeywordTags)
                    {
                        // Blank keyword entries are skipped without creating a tag.
                        if (string.IsNullOrWhiteSpace(tagName))
                            continue;

                        if (!customTagsByName.TryGetValue(tagName, out var tagEntity))
                        {
                            // A missing keyword becomes a new custom, user-created tag. Adding it
                            // to the lookup means later images in the same batch reuse this one
                            // unsaved entity.
                            tagEntity = new TagEntity
                            {
                                Name = tagName,
                                Description = null,
                                TagType = TagType.Custom,
                                Designation = TagDesignation.UserCreated,
                                Metadata = null,
                                CreatedAtUtc = utcNow,
                                UpdatedAtUtc = utcNow
                            };

                            dbContext.Tags.Add(tagEntity);
                            customTagsByName[tagName] = tagEntity;
                        }

                        // A tag that is already saved has an Id. Its link is checked against the
                        // set of stored and queued (TagId, EntityId) pairs, so the same keyword
                        // twice, or a link that already exists, adds nothing.
                        if (tagEntity.Id > 0)
                        {
                            if (existingTagLinkKeys.Add((tagEntity.Id, imageEntity.Id)))
                            {
                                var taggedEntity = new TaggedEntity
                                {
                                    Tag = tagEntity,
                                    EntityType = TaggedEntityType.Image,
                                    EntityId = imageEntity.Id,
                                    CreatedAtUtc = utcNow
                                };

                                dbContext.TaggedEntities.Add(taggedEntity);
                            }
                        }
                        else if (!dbContext.TaggedEntities.Local.Any(link => link.Tag == tagEntity &&
                                                                             link.EntityType == TaggedEntityType.Image &&
                                                                             link.EntityId == imageEntity.Id))
                        {
                            var taggedEntity = new TaggedEntity
                            {
                                Tag = tagEntity,
                                EntityType = TaggedEntityType.Image,
                                EntityId = imageEntity.Id,
                                CreatedAtUtc = utcNow
                            };

                            dbContext.TaggedEntities.Add(taggedEntity);
                        }
                    }

                    _liveGalleryLogger.LogDebug($"[MetaData] XPKeywords persisted for image id={imageEntity.Id} count={result.XpKeywordTags.Count}");
                }

                // Folder tags follow the same two-branch linking as keywords, but they are keyed
                // by type and name and keep the type and designation supplied by the worker.
                if (result.InferredFolderTags.Count > 0)
                {
                    var utcNow = DateTime.UtcNow;

                    // Persist system-derived folder tags using the same tag/link workflow as custom XP keywords.
                    foreach (var folderTag in result.InferredFolderTags)
                    {
                        if (string.IsNullOrWhiteSpace(folderTag.CanonicalName))
                            continue;

                        // Blank canonical names were skipped just above, so this key always has a
                        // non-empty name part.
                        var taggedTypeAndName = $"{folderTag.TagType}:{folderTag.CanonicalName}";

                        if (!systemTagsByTypeAndName.TryGetValue(taggedTypeAndName, out var tagEntity))
                        {
                            // The description records the source folder segment, the match kind
                            // and the confidence to two decimals, for example "confidence 0.85".
                            tagEntity = new TagEntity
                            {
                                Name = folderTag.CanonicalName,
                                Description = $"Inferred from folder segment '{folderTag.SourceFolderSegment}' ({folderTag.MatchKind}, confidence {folderTag.Confidence:F2}).",
                                TagType = folderTag.TagType,
                                Designation = folderTag.Designation,
                                Metadata = null,
                                CreatedAtUtc = utcNow,
                                UpdatedAtUtc = utcNow
                            };

                            dbContext.Tags.Add(tagEntity);
                            systemTagsByTypeAndName[taggedTypeAndName] = tagEntity;
                        }

                        if (tagEntity.Id > 0)
                        {
                            if (existingTagLinkKeys.Add((tagEntity.Id, imageEntity.Id)))
                            {
                                var taggedEntity = new TaggedEntity
                                {
                                    Tag = tagEntity,
                                    EntityType = TaggedEntityType.Image,
                                    EntityId = imageEntity.Id,
                                    CreatedAtUtc = utcNow
                                };

                                dbContext.TaggedEntities.Add(taggedEntity);
                            }
                        }
                        else if (!dbContext.TaggedEntities.Local.Any(link => link.Tag == tagEntity &&
                                                                             link.EntityType == TaggedEntityType.Image &&
                                                                             link.EntityId == imageEntity.Id))
                        {
                            var taggedEntity = new TaggedEntity
                            {
                                Tag = tagEntity,
                                EntityType = TaggedEntityType.Image,
                                EntityId = imageEntity.Id,
                                CreatedAtUtc = utcNow
                            };

                            dbContext.TaggedEntities.Add(taggedEntity);
                        }
                    }

                    _liveGalleryLogger.LogDebug($"[MetaData] Folder hierarchy tags persisted for image id={imageEntity.Id} count={result.InferredFolderTags.Count}");
                }

                // Swap width/height for orientations 5–8 (90°/270° rotation).
                // This correction ensures the DB always reflects the displayed orientation.
                if (result.ExifOrientation is >= 5 and <= 8
                    && imageEntity.Width > 0
                    && imageEntity.Height > 0
                    && imageEntity.Width > imageEntity.Height)
                {
                    _liveGalleryLogger.LogInformation(
                        $"[MetaData] Orientation {result.ExifOrientation}: swapping dims {imageEntity.Width}×{imageEntity.Height} → {imageEntity.Height}×{imageEntity.Width} " +
                        $"for id={imageEntity.Id}");
                    (imageEntity.Width, imageEntity.Height) = (imageEntity.Height, imageEntity.Width);
                    imageEntity.TotalPixels = imageEntity.Width * imageEntity.Height;
                }

                // Update image entity properties
                imageEntity.DebugNotes += "MetaDataResult ";
                // An empty FileHash leaves the stored hash untouched.
                if (!string.IsNullOrEmpty(result.FileHash))
                    imageEntity.Hash = result.FileHash;

                // Persist ContentHash and PerceptualDHash
                if (!string.IsNullOrEmpty(result.ContentHash))
                {
                    imageEntity.ContentHash = result.ContentHash;
                    imageEntity.PerceptualDHash = result.PerceptualDHash;
                    imageEntity.LastHashVerifiedUtc = result.LastHashVerifiedUtc;
                }

                // Persist EXIF-derived face confidence when a worker extracted it from metadata.
                if (result.ExifFaceDetectionConfidence.HasValue &&
                    !imageEntity.ExifFaceDetectionConfidence.HasValue)
                {
                    imageEntity.ExifFaceDetectionConfidence = result.ExifFaceDetectionConfidence;

                    var faceConfidenceText = result.ExifFaceDetectionConfidence.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                    var faceConfidenceMetaData = new MetaDataItem
                    {
                        Group = "Face Detection",
                        Key = "EXIF Face Detection Confidence",
                        Value = faceConfidenceText,
                        ImageEntityId = result.WorkItemId
                    };

                    // The lookup is built again because the upsert above may already have added
                    // items to MetadataItems.
                    var faceMetadataByKey = imageEntity.MetadataItems.ToDictionary(m => (m.Group, m.Key), m => m);
                    var faceMetadataCompositeKey = (faceConfidenceMetaData.Group, faceConfidenceMetaData.Key);
                    if (faceMetadataByKey.TryGetValue(faceMetadataCompositeKey, out var existingFaceMetadata))
                        existingFaceMetadata.Value = faceConfidenceText;
                    else
                        imageEntity.MetadataItems.Add(faceConfidenceMetaData);
                }

                // mark image as valid
                if (result.IsValidImage && !imageEntity.IsValidImage.HasValue)
                    imageEntity.IsValidImage = true;

                // Handle thumbnail if present
                if (result.ExifThumbnail != null)
                {
                    // remove existing exif thumbnails before adding the new one
                    foreach (var oldThumbnail in imageEntity.ThumbnailItems.Where(t => t.IsExif).ToList())
                        dbContext.Thumbnails.Remove(oldThumbnail);

                    // Set the ImageEntityId on the thumbnail
                    result.ExifThumbnail.ImageEntityId = result.WorkItemId;

                    // Ensure collection exists before adding
                    imageEntity.ThumbnailItems ??= [];

                    // Add thumbnail to database
                    dbContext.Thumbnails.Add(result.ExifThumbnail);

                    // Update thumbnail-related flags on image entity
                    imageEntity.HasThumbnail = true;
                    // An existing primary thumbnail is kept, and the EXIF thumbnail becomes
                    // primary only when none is set.
                    if (string.IsNullOrEmpty(imageEntity.PrimaryThumbnail))
                        imageEntity.PrimaryThumbnail = result.ExifThumbnail.FileName;  // first thumbnail becomes primary
                }

                // Only results whose image was found get here. This list drives both the save and
                // the downstream forwarding.
                processedResults.Add(result);
            }

            // Save all changes in a single transaction before releasing the lock.
            if (processedResults.Count > 0)
            {
                // Timing is measured only when diagnostics are enabled. A missing settings object
                // counts as disabled.
                bool enableDiagnostics = (_liveGallerySettings?.EnableProcessingDiagnostics) == true;
                System.Diagnostics.Stopwatch sw = enableDiagnostics ? System.Diagnostics.Stopwatch.StartNew() : null;

                // One call commits all metadata, tag, link and thumbnail changes for the batch.
                // New tags are inserted before the links that reference them.
                await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                if (enableDiagnostics && sw != null)
                {
                    sw.Stop();
                    // Example: 20 results saved in 150 ms log as 7.5ms per item.
                    _liveGalleryLogger?.LogInformation($"[DatabaseService] HandleMetaDataResultAsync: Saved {processedResults.Count} metadata results in {sw.ElapsedMilliseconds}ms ({(sw.ElapsedMilliseconds / (double)processedResults.Count):F1}ms per item)");
                }
            }

            savedCount = processedResults.Count;
            _liveGalleryLogger?.LogDebug($"[MetaData] HandleMetaDataResultAsync: saved {savedCount}/{metaDataResults.Count} results (not-found={notFoundCount})");

        } // lock and db context dispose here
        #endregion

        // Feed ProcessingResultsManager
        if (processedResults.Count > 0)
            await AddImageProcessingServiceResultToEntityAsync(processedResults, "MetaDataService", cancellationToken).ConfigureAwait(false);

        // Returns 0 when no result matched an existing image. In that case nothing was saved and
        // nothing was forwarded.
        return savedCount;
    }


    #endregion

}
