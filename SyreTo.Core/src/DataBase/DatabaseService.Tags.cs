/*
 * Tag management and image tagging for the database service, built on short-lived EF Core contexts
 * from `_dbContextFactory`. Every method that writes first takes `WriteSemaphore` through
 * `AsyncSemaphoreLock` and only then creates its context. The lock serialises these
 * check-then-write steps against one another. Reads create a context without the lock and use
 * no-tracking queries, so the entities they return are detached. Tag names are kept unique without
 * regard to case, and image links are not duplicated, by looking first and inserting only when
 * nothing matches. The file also has union-find helpers that work in place over a parent array.
 */
using SyreTo.Core.Configuration;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.Internal;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SyreTo.Core.DataBase
{
    public partial class DatabaseService : IAsyncDisposable, IDisposable, IImageRepository
    {
        #region Private Properties/Fields
        /// <summary>
        /// Static with a count of one, so at most one holder at a time across every instance in the
        /// process.
        /// </summary>
        private static readonly SemaphoreSlim _sharedWriteSemaphore = new(1, 1);

        /// <summary>
        /// Built once per process. The entries are metadata key names compared as exact strings.
        /// </summary>
        private static readonly string[] DateCreatedMetaDataKeys =
        [
            "Date/Time Original",
            "Date Created",
            "Creation Date",
            "Media Create Date",
            "File Modified Date",
            "Date/Time"
        ];
        #endregion

        #region Private Methods
        /// <summary>
        /// Maps an entity to a model using the service's `_liveGallerySettings`.
        /// </summary>
        private ImageModel ToImageModel(ImageEntity p) => p.ToImageModel(_liveGallerySettings);

        /// <summary>
        /// Union-find lookup with path halving. Each entry must start as its own index, and every
        /// chain must end at an entry whose parent is itself; otherwise the loop never ends or the
        /// index goes out of range.
        /// </summary>
        internal static int FindRoot(int[] parentArray, int index)
        {
            while (parentArray[index] != index)
            {
                // Points this node at its grandparent before stepping, which shortens later
                // lookups. Example: parent [0,0,1,2] and index 3 gives 0 and leaves the array as
                // [0,0,1,1].
                parentArray[index] = parentArray[parentArray[index]];
                index = parentArray[index];
            }

            return index;
        }

        /// <summary>
        /// Joins two sets by hanging the right root under the left root. There is no rank or size
        /// check, so the tree's shape depends on the order of calls; `FindRoot`'s halving keeps it
        /// shallow.
        /// </summary>
        internal static void UnionRoots(int[] parentArray, int leftIndex, int rightIndex)
        {
            int leftRoot = FindRoot(parentArray, leftIndex);
            int rightRoot = FindRoot(parentArray, rightIndex);

            // Indices already in the same set leave the array unchanged.
            if (leftRoot != rightRoot)
            {
                parentArray[rightRoot] = leftRoot;
            }
        }
        #endregion

        #region Tags CRUD

        /// <summary>
        /// Creates a new tag. Tag names are case-insensitive unique.
        /// </summary>
        /// <returns>The created tag, or null if a tag with that name already exists.</returns>
        public async Task<TagEntity?> TryCreateTagAsync(
            string name,
            TagType tagType = TagType.Custom,
            TagDesignation designation = TagDesignation.UserCreated,
            string? description = null,
            string? metadata = null,
            CancellationToken cancellationToken = default)
        {
            // Empty or whitespace names throw before the lock is taken, so bad input never waits
            // on other writers.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Tag name cannot be empty.", nameof(name));
            }

            // Trimming before the duplicate check makes " Sky " and "sky" count as the same name.
            string trimmedName = name.Trim();

            // The lock must be held before the lookup. Without it, two creators could both find no
            // match and both insert.
            await using var writeLock = await AsyncSemaphoreLock
                .WaitAsync(WriteSemaphore, cancellationToken)
                .ConfigureAwait(false);

            await using var context = _dbContextFactory.CreateDbContext();

            // `ToLower` on both sides is translated into the query, so the case-insensitive
            // comparison runs in the database.
            var existing = await context.Tags
                .FirstOrDefaultAsync(
                    tag => tag.Name.ToLower() == trimmedName.ToLower(),
                    cancellationToken)
                .ConfigureAwait(false);

            // A name that is already taken is reported by returning null, not by throwing.
            if (existing is not null)
            {
                return null;
            }

            // One timestamp is used for both fields, so a new tag has equal created and updated
            // times.
            var now = DateTime.UtcNow;

            var newTag = new TagEntity
            {
                Name = trimmedName,
                TagType = tagType,
                Designation = designation,
                Description = description?.Trim(),
                Metadata = metadata,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };

            // After `SaveChangesAsync`, EF fills in the generated Id on `newTag`, so the caller
            // gets a usable key.
            context.Tags.Add(newTag);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            return newTag;
        }

        /// <summary>
        /// Updates an existing tag's name, description, and metadata.
        /// Tag type and designation are intentionally not mutable from the
        /// editor UI — those are set when a tag is created and should not
        /// drift from the UI affordance used to apply them.
        /// </summary>
        /// <returns>True if the tag was found and updated; false if no tag matched the id or another tag already has the name.</returns>
        public async Task<bool> UpdateTagAsync(
            int tagId,
            string name,
            string? description,
            string? metadata,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Tag name cannot be empty.", nameof(name));
            }

            string trimmedName = name.Trim();

            await using var writeLock = await AsyncSemaphoreLock
                .WaitAsync(WriteSemaphore, cancellationToken)
                .ConfigureAwait(false);

            await using var context = _dbContextFactory.CreateDbContext();

            var tag = await context.Tags
                .FirstOrDefaultAsync(t => t.Id == tagId, cancellationToken)
                .ConfigureAwait(false);

            // A missing tag and a taken name both return false, so the caller cannot tell the two
            // apart.
            if (tag is null)
            {
                return false;
            }

            // As in create, names stay case-insensitive unique; the tag may keep its own name.
            bool nameTaken = await context.Tags
                .AnyAsync(t => t.Id != tagId && t.Name.ToLower() == trimmedName.ToLower(), cancellationToken)
                .ConfigureAwait(false);

            if (nameTaken)
            {
                return false;
            }

            // `TagType` and `Designation` are left untouched. A null description stays null, and
            // `metadata` is stored exactly as given.
            tag.Name = trimmedName;
            tag.Description = description?.Trim();
            tag.Metadata = metadata;
            tag.UpdatedAtUtc = DateTime.UtcNow;

            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Returns every non-private tag with its photo-count in a single query.
        /// Drives the editor's tag list without N+1.
        /// </summary>
        public async Task<List<TagPhotoCountRow>> GetNonPrivateTagsWithPhotoCountsAsync(
            CancellationToken cancellationToken = default)
        {
            // This read takes no write lock, so it may run alongside a write and see the state
            // from before or after it.
            await using var context = _dbContextFactory.CreateDbContext();

            // Query.AsNoTracking avoids tracking the base-tag graph for an
            // editor read that never persists.
            var rows = await context.Tags
                .AsNoTracking()
                .Where(tag => tag.Designation != TagDesignation.Private)
                .Select(tag => new
                {
                    Tag = tag,
                    PhotoCount = context.TaggedEntities
                        .Where(te => te.TagId == tag.Id
                                  && te.EntityType == TaggedEntityType.Image)
                        .Count()
                })
                .OrderBy(row => row.Tag.Name)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // The projection to `TagPhotoCountRow` happens in memory after the single query has
            // returned rows ordered by name. The count covers only image links.
            return rows
                .Select(row => new TagPhotoCountRow(row.Tag.Id, row.Tag.Name, row.Tag.TagType, row.Tag.Designation, row.PhotoCount))
                .ToList();
        }

        /// <summary>
        /// Deletes a tag. Cascades to TaggedEntity and TaggedEntity join rows.
        /// </summary>
        public async Task<bool> DeleteTagAsync(int tagId, CancellationToken cancellationToken = default)
        {
            // Holding the write lock keeps this delete from interleaving with a create or tag
            // operation on the same rows.
            await using var writeLock = await AsyncSemaphoreLock
                .WaitAsync(WriteSemaphore, cancellationToken)
                .ConfigureAwait(false);

            await using var context = _dbContextFactory.CreateDbContext();

            // `ExecuteDeleteAsync` sends the delete directly and skips the change tracker. The
            // result is the number of rows removed, and an unknown id gives 0.
            int deletedCount = await context.Tags
                .Where(t => t.Id == tagId)
                .ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);

            return deletedCount > 0;
        }

        /// <summary>
        /// Returns all tags ordered by name.
        /// </summary>
        public async Task<List<TagEntity>> GetAllTagsAsync(CancellationToken cancellationToken = default)
        {
            // The returned entities are detached, so changes made to them are not saved unless
            // they are attached to a context again.
            await using var context = _dbContextFactory.CreateDbContext();
            return await context.Tags
                .AsNoTracking()
                .OrderBy(t => t.Name)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns tags filtered by designation.
        /// </summary>
        public async Task<List<TagEntity>> GetTagsByDesignationAsync(
            TagDesignation designation,
            CancellationToken cancellationToken = default)
        {
            // If no tag has the given designation, the result is an empty list, not null.
            await using var context = _dbContextFactory.CreateDbContext();
            return await context.Tags
                .AsNoTracking()
                .Where(t => t.Designation == designation)
                .OrderBy(t => t.Name)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns tags filtered by type.
        /// </summary>
        public async Task<List<TagEntity>> GetTagsByTypeAsync(
            TagType tagType,
            CancellationToken cancellationToken = default)
        {
            // Ordering by name happens in the database, as in the other list reads.
            await using var context = _dbContextFactory.CreateDbContext();
            return await context.Tags
                .AsNoTracking()
                .Where(t => t.TagType == tagType)
                .OrderBy(t => t.Name)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a single tag by Id, or null if not found.
        /// </summary>
        public async Task<TagEntity?> GetTagByIdAsync(int tagId, CancellationToken cancellationToken = default)
        {
            // Returns null when no tag has this id.
            await using var context = _dbContextFactory.CreateDbContext();
            return await context.Tags
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == tagId, cancellationToken)
                .ConfigureAwait(false);
        }

        #endregion

        #region Tag Entity Association

        /// <summary>
        /// Associates an image with a tag.
        /// Duplicate associations (same tag and entity pair) are silently ignored.
        /// </summary>
        public async Task TagImageAsync(int tagId, int imageId, CancellationToken cancellationToken = default)
        {
            // The lock makes the existence check and the insert one step for every writer that
            // also uses `WriteSemaphore`.
            await using var writeLock = await AsyncSemaphoreLock
                .WaitAsync(WriteSemaphore, cancellationToken)
                .ConfigureAwait(false);

            await using var context = _dbContextFactory.CreateDbContext();

            // Neither the tag nor the image is checked for existence. Only an exact tag, type and
            // entity match counts as already linked.
            bool alreadyAssociated = await context.TaggedEntities
                .AnyAsync(te =>
                    te.TagId == tagId &&
                    te.EntityType == TaggedEntityType.Image &&
                    te.EntityId == imageId,
                    cancellationToken)
                .ConfigureAwait(false);

            // When the link already exists, nothing is saved and the method returns with no
            // signal.
            if (!alreadyAssociated)
            {
                context.TaggedEntities.Add(new TaggedEntity
                {
                    TagId = tagId,
                    EntityType = TaggedEntityType.Image,
                    EntityId = imageId,
                    CreatedAtUtc = DateTime.UtcNow
                });

                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Removes an image-tag association.
        /// </summary>
        /// <returns>True if the association was found and removed.</returns>
        public async Task<bool> UntagImageAsync(int tagId, int imageId, CancellationToken cancellationToken = default)
        {
            await using var writeLock = await AsyncSemaphoreLock
                .WaitAsync(WriteSemaphore, cancellationToken)
                .ConfigureAwait(false);

            await using var context = _dbContextFactory.CreateDbContext();

            // This deletes in one statement without loading the row. At most the matching image
            // links for this pair are removed.
            int deletedCount = await context.TaggedEntities
                .Where(te =>
                    te.TagId == tagId &&
                    te.EntityType == TaggedEntityType.Image &&
                    te.EntityId == imageId)
                .ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);

            // True when at least one row was removed; false when no such link existed.
            return deletedCount > 0;
        }

        /// <summary>
        /// Returns all image Ids associated with a specific tag.
        /// </summary>
        public async Task<List<int>> GetImageIdsByTagAsync(int tagId, CancellationToken cancellationToken = default)
        {
            await using var context = _dbContextFactory.CreateDbContext();
            // The ids come back in no set order. An unknown tag gives an empty list.
            return await context.TaggedEntities
                .AsNoTracking()
                .Where(te => te.TagId == tagId && te.EntityType == TaggedEntityType.Image)
                .Select(te => te.EntityId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns all tags associated with a specific image.
        /// </summary>
        public async Task<List<TagEntity>> GetTagsForImageAsync(
            int imageId,
            CancellationToken cancellationToken = default)
        {
            await using var context = _dbContextFactory.CreateDbContext();
            // The `Tag` navigation becomes a join in the query, and the matching tags are ordered
            // by name in the database.
            return await context.TaggedEntities
                .AsNoTracking()
                .Where(te => te.EntityType == TaggedEntityType.Image && te.EntityId == imageId)
                .Select(te => te.Tag)
                .OrderBy(t => t.Name)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Bulk-tags multiple images with a single tag operation.
        /// </summary>
        public async Task<int> BulkTagImagesAsync(
            int tagId,
            IEnumerable<int> imageIds,
            CancellationToken cancellationToken = default)
        {
            // Duplicates are dropped first and then non-positive ids. Example: [5,5,0,7,9] becomes
            // [5,7,9]. A null or empty input returns 0 without taking the lock.
            var distinctIds = imageIds?.Distinct().Where(id => id > 0).ToList();
            if (distinctIds is null || distinctIds.Count == 0) return 0;

            await using var writeLock = await AsyncSemaphoreLock
                .WaitAsync(WriteSemaphore, cancellationToken)
                .ConfigureAwait(false);

            await using var context = _dbContextFactory.CreateDbContext();

            // `Contains` on the local list becomes an IN filter, so one query finds every image
            // that already carries the tag.
            var existingIds = await context.TaggedEntities
                .AsNoTracking()
                .Where(te =>
                    te.TagId == tagId &&
                    te.EntityType == TaggedEntityType.Image &&
                    distinctIds.Contains(te.EntityId))
                .Select(te => te.EntityId)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            var now = DateTime.UtcNow;
            // Continuing the example: if 7 is already linked, only 5 and 9 get new rows, and all
            // of them share one timestamp.
            var newAssociations = distinctIds
                .Where(id => !existingIds.Contains(id))
                .Select(id => new TaggedEntity
                {
                    TagId = tagId,
                    EntityType = TaggedEntityType.Image,
                    EntityId = id,
                    CreatedAtUtc = now
                })
                .ToList();

            // When every image is already tagged, the method returns before any save.
            if (newAssociations.Count == 0) return 0;

            context.TaggedEntities.AddRange(newAssociations);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The result is the number of links newly inserted, not the number of ids passed in.
            // In the example it is 2.
            return newAssociations.Count;
        }
        #endregion
    }
}
