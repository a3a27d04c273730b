/*
 * Computes library statistics as a stream of partial results, so a caller can show each figure as
 * soon as its query finishes. A background producer runs 24 independent database queries in two
 * batches. Each query gets its own DbContext from _dbContextFactory and is passed, with a setter
 * that puts its result into one property of a LibraryStatsPatch, to RunQueryPatchAsync along with
 * the channel writer. The caller's task reads the channel and hands each patch to onPatch one at a
 * time. Once the channel is completed it awaits the producer, so a producer failure reaches the
 * caller.
 */
using SyreTo.Core.Interfaces;
using SyreTo.Core.Models;
using SyreTo.Core.Logging;

using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

using System.Collections.Concurrent;
using System.IO;
using System.Reflection.Metadata;
using Serilog;

namespace SyreTo.Core.DataBase
{
    public partial class DatabaseService : IAsyncDisposable, IDisposable, Interfaces.IImageRepository
    {
        #region StatisticsService

        /// <summary>
        /// Incremental stats delivery: emits one partial patch per finished query via
        /// <see cref="LibraryStatsPatch"/>. Each query runs on its own DbContext and
        /// streams into a bounded channel; the simple counts run first, then the
        /// thumbnail, duplicate and breakdown queries.
        /// </summary>
        public async Task GetLibraryStatsIncrementallyAsync(Func<LibraryStatsPatch, Task> onPatch, CancellationToken cancellationToken)
        {
            // Writers wait instead of dropping patches when the buffer is full, so no result is
            // lost if onPatch is slow. The capacity of 4096 is far above the 24 queries started
            // below. SingleReader is allowed because the await foreach loop further down is the
            // only reader.
            var channel = System.Threading.Channels.Channel.CreateBounded<LibraryStatsPatch>(new System.Threading.Channels.BoundedChannelOptions(4096)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait,
                SingleReader = true,
            });

            // Task.Run starts the producer on the thread pool, so this method can start reading
            // the channel at once and the two sides run concurrently.
            var producer = Task.Run(async () =>
            {
                // The try/finally makes sure the writer is completed on every exit path, including
                // an exception from either WhenAll.
                try
                {
                    // Building the array calls RunQueryPatchAsync for each entry, so the 15
                    // queries are in flight together before the WhenAll below.
                    var simpleCounts = new Task[]
                    {
                        RunQueryPatchAsync(
                            () =>
                            {
                                // Each query creates its own context because one DbContext cannot
                                // run several operations concurrently. The lambda returns the task
                                // without awaiting it, so a using block would dispose the context
                                // too early; the continuation disposes it instead.
                                var db = _dbContextFactory.CreateDbContext();
                                // IsValidImage != false keeps rows whose flag is true and, if the
                                // column is nullable, rows where it is unset. Only images whose
                                // AvailabilityState is Available count. This filter is repeated in
                                // every ImageEntities query below.
                                return db.ImageEntities.AsNoTracking()
                                    .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available, cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        // Disposal happens before t.Result is read, so the context
                                        // is released even when the query faulted or was
                                        // cancelled. In that case t.Result throws an
                                        // AggregateException. ExecuteSynchronously runs this step
                                        // inline on the thread that completed the query.
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.TotalImages = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // Faces.Any() counts an image once if it has at least one face
                                // row, however many faces it has.
                                return db.ImageEntities.AsNoTracking()
                                    .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.Faces.Any(), cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.ImagesWithFaces = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // Unlike the count above, an image whose faces are all Unclear is
                                // left out.
                                return db.ImageEntities.AsNoTracking()
                                    .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.Faces.Any(f => f.FaceKind != FaceKind.Unclear), cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.ImagesWithFacialGrouping = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            async () =>
                            {
                                // The async lambda can await the query, so await using disposes
                                // the context after the count completes. This has the same effect
                                // as the ContinueWith pattern used elsewhere.
                                await using var db = _dbContextFactory.CreateDbContext();
                                // Both conditions must hold on the same face. An image with one
                                // Unclear inferred face and one clear non-inferred face is not
                                // counted.
                                return await db.ImageEntities.AsNoTracking()
                                    .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.Faces.Any(f => f.FaceKind != FaceKind.Unclear && f.RecognitionState == RecognitionState.InferredFromPreviousMatches), cancellationToken)
                                    .ConfigureAwait(false);
                            },
                            (patch, v) => patch.ImagesWithWlpgInferredIdentity = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            async () =>
                            {
                                await using var db = _dbContextFactory.CreateDbContext();
                                // Both coordinates must be present. An image with only a latitude
                                // is not counted.
                                return await db.ImageEntities.AsNoTracking()
                                    .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.Latitude != null && i.Longitude != null, cancellationToken)
                                    .ConfigureAwait(false);
                            },
                            (patch, v) => patch.ImagesWithGps = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                return db.ImageEntities.AsNoTracking()
                                    .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.HasThumbnail, cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.ImagesWithThumbnails = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // The match is on the exact strings for group, key and value.
                                // Distinct makes an image with several matching items count once.
                                // No validity or availability filter applies to the MetaDataItems
                                // counts.
                                return db.MetaDataItems.AsNoTracking()
                                    .Where(m => m.Group == "WLPG" && m.Key == "HasWLPGMetadata" && m.Value == "true")
                                    .Select(m => m.ImageEntityId).Distinct()
                                    .CountAsync(cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.ImagesWithWlpgData = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // The null check comes before StartsWith, so items without a group
                                // are excluded. Any group whose name begins with "Exif" qualifies,
                                // and Distinct counts each image once.
                                return db.MetaDataItems.AsNoTracking()
                                    .Where(m => m.Group != null && m.Group.StartsWith("Exif"))
                                    .Select(m => m.ImageEntityId).Distinct()
                                    .CountAsync(cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.ImagesWithExifData = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // SelectMany counts tag-to-entity links, not distinct images. If
                                // two tags share this exact name, an entity tagged by both counts
                                // twice. No availability filter applies.
                                return db.Tags.AsNoTracking().Where(t => t.Name == "PhotoPanorama")
                                    .SelectMany(t => t.TaggedEntities)
                                    .CountAsync(cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.PanoramaCount = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // This uses the same link count as the panorama query, for the tag
                                // name used here.
                                return db.Tags.AsNoTracking().Where(t => t.Name == "PhotoUltraPanorama")
                                    .SelectMany(t => t.TaggedEntities)
                                    .CountAsync(cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.UltraPanoramaCount = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // This also counts links through tags with exactly this name.
                                return db.Tags.AsNoTracking().Where(t => t.Name == "PhotoVerticalPanorama")
                                    .SelectMany(t => t.TaggedEntities)
                                    .CountAsync(cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.VerticalPanoramaCount = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // Every metadata row counts, so an image with ten items adds ten.
                                return db.MetaDataItems.AsNoTracking().CountAsync(cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.TotalMetadataItems = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // Each image id that has at least one metadata item counts once,
                                // whatever its availability.
                                return db.MetaDataItems.AsNoTracking().Select(m => m.ImageEntityId).Distinct()
                                    .CountAsync(cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.ImagesWithMetadata = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // Only null and the empty string are excluded, so a name made only
                                // of spaces still counts.
                                return db.Faces.AsNoTracking().Where(f => f.SuggestedWLPGPersonName != null && f.SuggestedWLPGPersonName != string.Empty)
                                    .CountAsync(cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.TotalWlpgNamedFaces = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // This checks that a named person is linked but does not compare
                                // that name with the suggested one. A face suggested as one name
                                // and linked to a different person still counts.
                                return db.Faces.AsNoTracking().Where(f => f.SuggestedWLPGPersonName != null && f.SuggestedWLPGPersonName != string.Empty && f.Person != null && f.Person.Name != null && f.Person.Name != string.Empty)
                                    .CountAsync(cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.WlpgFacesMatchedToPerson = v,
                            channel.Writer, cancellationToken),
                    };

                    // This acts as a barrier: the second batch starts only after every simple
                    // count has finished. If any of them throws, WhenAll rethrows, the second
                    // batch never starts, and the finally block completes the channel.
                    await Task.WhenAll(simpleCounts).ConfigureAwait(false);

                    // The second batch holds the thumbnail, duplicate and breakdown queries. They
                    // also run concurrently once the array is built.
                    var tileCounts = new Task[]
                    {
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // == true excludes both false and null, so only a positive flag
                                // counts.
                                return db.ImageEntities.AsNoTracking()
                                    .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.HasValidExifThumbnail == true, cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.ImagesWithExifThumbnails = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // != true takes false and null, and HasThumbnail must also be set.
                                // This makes the set disjoint from the EXIF-thumbnail count above.
                                // An image with a null flag and a thumbnail counts here, not
                                // there.
                                return db.ImageEntities.AsNoTracking()
                                    .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.HasValidExifThumbnail != true && i.HasThumbnail, cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.ImagesWithGeneratedThumbnails = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            async () =>
                            {
                                await using var db = _dbContextFactory.CreateDbContext();
                                // This query is only composed here and never executed on its own.
                                // It becomes a subquery of the count below. It yields each
                                // non-empty hash shared by more than one valid, available image.
                                var duplicateHashes = db.ImageEntities.AsNoTracking()
                                    .Where(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.Hash != null && i.Hash != string.Empty)
                                    .GroupBy(i => i.Hash)
                                    .Where(g => g.Count() > 1)
                                    .Select(g => g.Key);
                                // Every image in a duplicate group counts, including the first
                                // copy. Three images sharing one hash plus two sharing another
                                // give 5. Contains is translated into an IN subquery over
                                // duplicateHashes.
                                return await db.ImageEntities.AsNoTracking()
                                    .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.Hash != null && i.Hash != string.Empty && duplicateHashes.Contains(i.Hash), cancellationToken)
                                    .ConfigureAwait(false);
                            },
                            (patch, v) => patch.ExactDuplicateCount = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            () =>
                            {
                                var db = _dbContextFactory.CreateDbContext();
                                // This counts pair rows, not images. An image in two pairs
                                // contributes to two rows.
                                return db.NearDuplicatePairs.AsNoTracking()
                                    .CountAsync(cancellationToken)
                                    .ContinueWith(t =>
                                    {
                                        db.Dispose();
                                        return t.Result;
                                    }, TaskContinuationOptions.ExecuteSynchronously);
                            },
                            (patch, v) => patch.NearDuplicateCount = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            async () =>
                            {
                                await using var db = _dbContextFactory.CreateDbContext();
                                // All file names are loaded into memory because Path.GetExtension
                                // is evaluated client-side. Memory use grows with the library
                                // size.
                                var names = await db.ImageEntities.AsNoTracking()
                                    .Where(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available)
                                    .Select(i => i.FileName)
                                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                                // "A.JPG" and "b.jpg" both become ".jpg". A null name gives a null
                                // extension, which becomes the empty string, so names without an
                                // extension are dropped. Groups are sorted by count, largest
                                // first, and equal counts keep their first-appearance order.
                                return names.Select(f => Path.GetExtension(f)?.ToLowerInvariant() ?? string.Empty)
                                    .Where(e => !string.IsNullOrEmpty(e))
                                    .GroupBy(e => e)
                                    .Select(g => new CountItem(g.Key, g.Count()))
                                    .OrderByDescending(x => x.Count)
                                    .ToList();
                            },
                            (patch, v) => patch.ByFileExtension = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            async () =>
                            {
                                await using var db = _dbContextFactory.CreateDbContext();
                                // Only items keyed exactly "Make" are joined to valid, available
                                // images, and each image contributes its Value. An image with two
                                // Make items contributes two values.
                                var makes = await db.MetaDataItems.AsNoTracking()
                                    .Where(m => m.Key == "Make")
                                    .Join(db.ImageEntities.Where(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available), m => m.ImageEntityId, i => i.Id, (m, i) => m.Value)
                                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                                // Null or blank values are grouped as "Unknown". Others are
                                // trimmed, so " ABC" and "ABC" merge, while grouping stays
                                // case-sensitive and "ABC" and "abc" stay separate.
                                return makes.GroupBy(v => string.IsNullOrWhiteSpace(v) ? "Unknown" : v.Trim())
                                    .Select(g => new CountItem(g.Key, g.Count()))
                                    .OrderByDescending(x => x.Count)
                                    .ToList();
                            },
                            (patch, v) => patch.ByCameraMake = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            async () =>
                            {
                                await using var db = _dbContextFactory.CreateDbContext();
                                // This has the same shape as the make query but reads items keyed
                                // "Model".
                                var models = await db.MetaDataItems.AsNoTracking()
                                    .Where(m => m.Key == "Model")
                                    .Join(db.ImageEntities.Where(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available), m => m.ImageEntityId, i => i.Id, (m, i) => m.Value)
                                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                                // Models are bucketed the same way: blank values become "Unknown"
                                // and others are trimmed, with case kept.
                                return models.GroupBy(v => string.IsNullOrWhiteSpace(v) ? "Unknown" : v.Trim())
                                    .Select(g => new CountItem(g.Key, g.Count()))
                                    .OrderByDescending(x => x.Count)
                                    .ToList();
                            },
                            (patch, v) => patch.ByCameraModel = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            async () =>
                            {
                                await using var db = _dbContextFactory.CreateDbContext();
                                // An image without a source directory projects null, which the
                                // grouping below counts under "Unknown".
                                var sources = await db.ImageEntities.AsNoTracking()
                                    .Where(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available)
                                    .Select(i => i.MediaSourceDirectoryEntity != null ? i.MediaSourceDirectoryEntity.Path : null)
                                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                                return sources.GroupBy(v => string.IsNullOrWhiteSpace(v) ? "Unknown" : v.Trim())
                                    .Select(g => new CountItem(g.Key, g.Count()))
                                    .OrderByDescending(x => x.Count)
                                    .ToList();
                            },
                            (patch, v) => patch.BySourceFolder = v,
                            channel.Writer, cancellationToken),
                        RunQueryPatchAsync(
                            async () =>
                            {
                                await using var db = _dbContextFactory.CreateDbContext();
                                // Only the creation date is loaded, and the year is taken in
                                // memory.
                                var dates = await db.ImageEntities.AsNoTracking()
                                    .Where(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available)
                                    .Select(i => i.DateImageCreated)
                                    .ToListAsync(cancellationToken).ConfigureAwait(false);
                                // Groups are ordered by the year text, newest first. This matches
                                // numeric order only while every year has the same number of
                                // digits.
                                return dates.GroupBy(d => d.Year.ToString())
                                    .Select(g => new CountItem(g.Key, g.Count()))
                                    .OrderByDescending(x => x.Label)
                                    .ToList();
                            },
                            (patch, v) => patch.ByYear = v,
                            channel.Writer, cancellationToken),
                    };

                    // The producer finishes once every breakdown query has completed. The finally
                    // block then completes the channel.
                    await Task.WhenAll(tileCounts).ConfigureAwait(false);
                }
                finally
                {
                    // Complete even on cancellation so the reader sees end-of-stream.
                    channel.Writer.TryComplete();
                }
            });

            // The loop ends when the producer completes the writer and the buffer is drained.
            // Cancelling cancellationToken ends it early with an OperationCanceledException.
            await foreach (var patch in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Each callback is awaited before the next patch is read, so onPatch never runs
                // concurrently with itself. An exception from it leaves the loop and the method.
                await onPatch(patch).ConfigureAwait(false);
            }

            // The channel is complete by now. Awaiting the producer rethrows any exception it
            // ended with, which would otherwise go unobserved.
            await producer.ConfigureAwait(false);
        }

        #endregion
    }
}
