using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace SyreTo.Core.Services.Search;

/// <summary>
/// EF-based image search implementation.
/// CACHE: Uses memory cache with filter hash keys.
/// </summary>
public partial class SearchService : ISearchService
{
    /// <summary>
    /// Apply search filter to query.
    /// </summary>
    private IQueryable<ImageEntity> ApplyFilter(IQueryable<ImageEntity> query, SearchFilter filter, IQueryable<TaggedEntity> taggedEntities)
    {
        // Text search (directory path, filename, and MetadataItems)
        if (!string.IsNullOrWhiteSpace(filter.TextSearch))
        {
            var searchTerm = filter.TextSearch;
            query = query.Where(i => 
                i.StorageDirectory.DirectoryName.Contains(searchTerm) ||
                i.FileName.Contains(searchTerm) ||
                i.MetadataItems.Any(m => m.Key.Contains(searchTerm) || m.Value.Contains(searchTerm)));
        }

        // Filter by Persons with configurable AND/OR mode
        if (filter.PersonIds.Count > 0)
        {
            query = query
                .Include(i => i.Faces)
                .ThenInclude(f => f.Person);
            
            if (filter.PersonFilterMode == PersonFilterMode.Or)
            {
                // In Or mode, one face linked to any selected person is enough. Faces with no
                // PersonId never match.
                query = query.Where(i => i.Faces.Any(f => f.PersonId.HasValue && filter.PersonIds.Contains(f.PersonId.Value)));
            }
            else
            {
                foreach (var personId in filter.PersonIds)
                {
                    // Each Where gets its own id, so an image must have a face for every selected
                    // person. A single Any over the whole list would only require one of them.
                    var capturedId = personId;
                    query = query.Where(i => i.Faces.Any(f => f.PersonId == capturedId));
                }
            }
        }

        // Date taken range
        if (filter.DateTaken?.From.HasValue == true)
        {
            // Both bounds are inclusive. Setting only From or only To leaves that side of the
            // range open.
            query = query.Where(i => i.DateImageCreated >= filter.DateTaken.From!.Value);
        }
        if (filter.DateTaken?.To.HasValue == true)
        {
            query = query.Where(i => i.DateImageCreated <= filter.DateTaken.To!.Value);
        }

        // Date added range
        if (filter.DateAdded?.From.HasValue == true)
        {
            query = query.Where(i => i.DateFileCreated >= filter.DateAdded.From.Value);
        }
        if (filter.DateAdded?.To.HasValue == true)
        {
            query = query.Where(i => i.DateFileCreated <= filter.DateAdded.To.Value);
        }

        // Camera model filter
        if (filter.CameraModels.Count > 0)
        {
            // Only metadata entries with the exact key "Model" are compared, and the value must
            // equal one of the listed models.
            query = query.Where(i => i.MetadataItems.Any(m => 
                m.Key == "Model" && filter.CameraModels.Contains(m.Value)));
        }

        // Tag filter (using TaggedEntity with EntityType=0 for Image)
        if (filter.Tags.Count > 0)
        {
            // Tag names in this filter are ORed: one link to any listed name is enough. Links
            // whose Tag is null never match.
            query = query.Where(i => taggedEntities
                .Any(link => link.EntityType == TaggedEntityType.Image
                    && link.EntityId == i.Id
                    && link.Tag != null
                    && filter.Tags.Contains(link.Tag.Name)));
        }

        // Tag filter (using TagId list - OR logic)
        if (filter.TagIds.Count > 0)
        {
            // Each image is matched to its tag links through EntityId plus the Image entity type,
            // so links to other entity kinds with the same id are excluded.
            query = query.Where(i => taggedEntities
                .Any(link => link.EntityType == TaggedEntityType.Image
                    && link.EntityId == i.Id
                    && filter.TagIds.Contains(link.TagId)));
        }

        // HasFaces filter
        if (filter.HasFaces.HasValue)
        {
            if (filter.HasFaces.Value)
            {
                query = query.Include(i => i.Faces);
                query = query.Where(i => i.Faces.Any());
            }
            else
            {
                query = query.Include(i => i.Faces);
                query = query.Where(i => !i.Faces.Any());
            }
        }

        // HasGpsCoordinates filter
        if (filter.HasGpsCoordinates.HasValue)
        {
            if (filter.HasGpsCoordinates.Value)
            {
                query = query.Where(i => i.Latitude != null && i.Longitude != null);
            }
            else
            {
                // An image with only one coordinate set counts as having no GPS position.
                query = query.Where(i => i.Latitude == null || i.Longitude == null);
            }
        }

        // ThumbnailsOnly filter (only images with thumbnails)
        if (filter.ThumbnailsOnly)
        {
            query = query.Where(i => i.ThumbnailItems.Any());
        }

        return query;
    }

    /// <summary>
    /// Apply sort order to query.
    /// </summary>
    private IQueryable<ImageEntity> ApplySorting(IQueryable<ImageEntity> query, SearchFilter filter)
    {
        // Each order ends with a ThenBy on Id, so rows with equal dates or names keep a stable
        // order, and Offset/Take paging gives consistent pages. Any unlisted mode sorts newest
        // taken first.
        return filter.SortOrder switch
        {
            SortMode.DateTakenAsc => query.OrderBy(i => i.DateImageCreated).ThenBy(i => i.Id),
            SortMode.DateAddedDesc => query.OrderByDescending(i => i.DateFileCreated).ThenBy(i => i.Id),
            SortMode.DateAddedAsc => query.OrderBy(i => i.DateFileCreated).ThenBy(i => i.Id),
            SortMode.FileNameAsc => query.OrderBy(i => i.FileName).ThenBy(i => i.Id),
            SortMode.FileNameDesc => query.OrderByDescending(i => i.FileName).ThenBy(i => i.Id),
            _ => query.OrderByDescending(i => i.DateImageCreated).ThenBy(i => i.Id)
        };
    }

    /// <summary>
    /// Execute count query with caching using hash-based keys.
    /// </summary>
    private async Task<int> GetCountInternalAsync(
        IQueryable<ImageEntity> query,
        SearchFilter filter,
        int filterHash,
        CancellationToken cancellationToken)
    {
        // The generation number is part of the key, so advancing _cacheGeneration makes earlier
        // entries unreachable without clearing them from the cache.
        var countCacheKey = $"search_count_{_cacheGeneration}_{filterHash}";
        
        // On a cache hit, the query is never sent to the database.
        if (_cache.TryGetValue(countCacheKey, out int cachedCount))
        {
            return cachedCount;
        }

        var count = await query.CountAsync(cancellationToken).ConfigureAwait(false);
        _cache.Set(countCacheKey, count, _countCacheOptions);
        return count;
    }

    /// <summary>
    /// Generate cache key for query using a hash of the filter.
    /// </summary>
    private string GenerateCacheKey(SearchFilter filter, string operationType, bool includePagination = true, bool converted = false)
    {
        var filterHash = GetFilterHash(filter, includePagination, converted);
        
        // Include generation number for cache invalidation
        return $"search_{operationType}_{_cacheGeneration}_{filterHash}";
    }

    /// <summary>
    /// Generate a compact hash from filter properties for cache key uniqueness.
    /// <paramref name="converted"/> marks a filter already normalised by the caller; it adds nothing
    /// to the hash, so keys built with and without it match.
    /// </summary>
    private int GetFilterHash(SearchFilter filter, bool includePagination = true, bool converted = false)
    {
        // Wrapping is intended: the repeated multiply-by-31 steps overflow int, and unchecked lets
        // them wrap instead of throwing, even if the project enables overflow checking.
        unchecked
        {
            // The hash starts from a nonzero seed, and every included field does hash = hash * 31
            // + value. For example, with only ThumbnailsOnly set: 17 * 31 + 1 = 528, then the
            // GroupBy term is added.
            int hash = 17;
            
            // Whitespace-only text adds nothing to the hash, just as ApplyFilter skips it, so it
            // shares a key with an empty search.
            if (!string.IsNullOrWhiteSpace(filter.TextSearch))
                hash = hash * 31 + filter.TextSearch.GetHashCode();
                
            if (filter.PersonIds.Count > 0)
            {
                // Sorting makes the combined value independent of list order: ids {3, 5} and {5, 3}
                // both add 3 then 5, so the same selection in a different order maps to the same
                // key, while HashCode mixes each id so another selection such as {6} gets its own.
                var personHash = new HashCode();
                foreach (var pid in filter.PersonIds.Order())
                    personHash.Add(pid);
                hash = hash * 31 + personHash.ToHashCode();
                hash = hash * 31 + (int)filter.PersonFilterMode;
            }

            if (filter.TagIds.Count > 0)
            {
                var tagIdHash = new HashCode();
                foreach (var tagId in filter.TagIds.Order())
                    tagIdHash.Add(tagId);
                hash = hash * 31 + tagIdHash.ToHashCode();
            }
            
            if (filter.DateTaken != null)
            {
                // A missing bound contributes 0, which keeps each field in a fixed position in the
                // sequence. The date's hash is used only when the bound has a value.
                hash = hash * 31 + (filter.DateTaken.From?.GetHashCode() ?? 0);
                hash = hash * 31 + (filter.DateTaken.To?.GetHashCode() ?? 0);
            }
            
            if (filter.DateAdded != null)
            {
                hash = hash * 31 + (filter.DateAdded.From?.GetHashCode() ?? 0);
                hash = hash * 31 + (filter.DateAdded.To?.GetHashCode() ?? 0);
            }
            
            if (filter.CameraModels.Count > 0)
            {
                int cameraHash = 0;
                foreach (var model in filter.CameraModels)
                    cameraHash ^= model.GetHashCode();
                hash = hash * 31 + cameraHash;
            }
            
            if (filter.Tags.Count > 0)
            {
                int tagHash = 0;
                foreach (var tag in filter.Tags)
                    tagHash ^= tag.GetHashCode();
                hash = hash * 31 + tagHash;
            }
            
            if (filter.HasFaces.HasValue)
                hash = hash * 31 + filter.HasFaces.Value.GetHashCode();
                
            if (filter.HasGpsCoordinates.HasValue)
                hash = hash * 31 + filter.HasGpsCoordinates.Value.GetHashCode();
                
            if (filter.ThumbnailsOnly)
                hash = hash * 31 + 1;
            
            // Only include pagination for query results, not counts
            if (includePagination)
            {
                hash = hash * 31 + filter.Offset;
                hash = hash * 31 + filter.Take;
                hash = hash * 31 + (int)filter.SortOrder;
            }
            
            // Include grouping mode
            hash = hash * 31 + (int)filter.GroupBy;
            
            return hash;
        }
    }
}
