/*
 * Answers read-only counting and listing questions about stored images, with each method opening
 * its own short-lived context from _dbContextFactory and querying without change tracking. The
 * count methods share one filter: an image qualifies only if IsValidImage is true or unset and its
 * AvailabilityState is Available. Each count method then adds its own condition, such as clustered
 * faces, suggested names, coordinates, shared perceptual hashes or EXIF thumbnails. Several
 * methods dispose their context in a synchronous continuation after the count finishes rather than
 * with a using block. GetAllLocalImagePathsAsync instead builds full file paths for the images of
 * one directory.
 */
using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
//============================================================================
namespace SyreTo.Core.DataBase
{
    public partial class DatabaseService : IAsyncDisposable, IDisposable, Interfaces.IImageRepository
    {
        //---------------------------------------------------------------------------
        public async Task<HashSet<string>> GetAllLocalImagePathsAsync(int directoryId, CancellationToken cancellationToken)
        {
            try
            {
                using (var db = _dbContextFactory.CreateDbContext())
                {
                    var list = await db.ImageEntities.AsNoTracking()
                        .Where(i => i.StorageDirectoryId == directoryId)
                        .Select(i => new        // <-- проекция, которую EF переведёт в SQL
                        {
                            i.StorageDirectory.StorageVolume.VolumeName,
                            i.StorageDirectory.DirectoryName,
                            i.FileName
                        })
                        .ToListAsync(cancellationToken); // <- загружаем только эти три поля

                    // The set collapses repeated paths, and each entry joins its three parts with
                    // the platform separator, e.g. volume "D", directory "Photos" and file "a.jpg"
                    // become one combined path.
                    var hashSet = new HashSet<string>();
                    foreach (var img in list)
                        hashSet.Add(Path.Combine(img.VolumeName, img.DirectoryName, img.FileName));
                    return hashSet;
                }
            }
            catch (Exception e)
            {
                // Any failure, including cancellation, is logged and turned into a null result, so
                // callers must check for null rather than catch an exception.
                Log.Error($"{nameof(DatabaseService)}: (1239341728) => {e.Message}");
                return null;
            }
        }
        //---------------------------------------------------------------------------
        public async Task<int> GetFacesImageCountAsync(CancellationToken cancellationToken)
        {
            // The context is not in a using block; it is disposed in the continuation below once
            // the count task completes.
            var db = _dbContextFactory.CreateDbContext();
            return await db.ImageEntities.AsNoTracking()
                .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.Faces.Any(f => f.ClusterId != null), cancellationToken).ContinueWith
                (t =>
                {
                // Runs on the completing thread, so the context is disposed right after the query
                // and before the result reaches the awaiting caller.
                db.Dispose();
                return t.Result;
                }, TaskContinuationOptions.ExecuteSynchronously);
        }
        //---------------------------------------------------------------------------
        public async Task<int> GetSuggestionsImageCountAsync(CancellationToken cancellationToken)
        {
            // An image counts once if any of its faces carries a non-empty suggested name, however
            // many of its faces match.
            var db = _dbContextFactory.CreateDbContext();
            return await db.ImageEntities.AsNoTracking()
                .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.Faces.Any(f => !string.IsNullOrEmpty(f.SuggestedWLPGPersonName)), cancellationToken).ContinueWith
                (t =>
                {
                db.Dispose();
                return t.Result;
                }, TaskContinuationOptions.ExecuteSynchronously);
        }
        //---------------------------------------------------------------------------
        public async Task<int> GetMapImageCountAsync(CancellationToken cancellationToken)
        {
            // Both Latitude and Longitude must be present; an image with only one coordinate is
            // left out.
            var db = _dbContextFactory.CreateDbContext();
            return await db.ImageEntities.AsNoTracking()
                .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.Latitude != null && i.Longitude != null, cancellationToken).ContinueWith
                (t =>
                {
                db.Dispose();
                return t.Result;
                }, TaskContinuationOptions.ExecuteSynchronously);
        }
        //---------------------------------------------------------------------------
        public async Task<int> GetDuplicatesImageCountAsync(CancellationToken cancellationToken)
        {
            // await using disposes the context asynchronously once the count returns or throws.
            await using (var db = _dbContextFactory.CreateDbContext())
            {
                // This only builds a query and nothing runs here; EF embeds it as a subquery in
                // the count below, so both steps execute as one SQL statement.
                var duplicateHashes = db.ImageEntities.AsNoTracking()
                    .Where(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.PerceptualDHash != null)
                    .GroupBy(i => i.PerceptualDHash)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key.Value);

                // Every image in a duplicate group is counted, not only the extras: three images
                // sharing one hash plus one image with a unique hash gives 3.
                return await db.ImageEntities.AsNoTracking()
                    .CountAsync(i => i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available && i.PerceptualDHash != null && duplicateHashes.Contains(i.PerceptualDHash.Value), cancellationToken).ConfigureAwait(false);
            }
        }
        //---------------------------------------------------------------------------
        public async Task<int> GetExifCountAsync(CancellationToken cancellationToken)
        {
            var db = _dbContextFactory.CreateDbContext();
            // Counts images, not thumbnails: Distinct over ImageEntityId makes an image with two
            // EXIF thumbnails count once, and the Any check applies the shared validity and
            // availability filter through the thumbnail's image id.
            return await db.Thumbnails.AsNoTracking()
                .Where(t => t.IsExif && db.ImageEntities.Any(i => i.Id == t.ImageEntityId && i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available))
                .Select(t => t.ImageEntityId)
                .Distinct()
                .CountAsync(cancellationToken).ContinueWith
                (t =>
                {
                    db.Dispose();
                    return t.Result;
                }, TaskContinuationOptions.ExecuteSynchronously);
        }
        //---------------------------------------------------------------------------
        public async Task<int> GetNonExifCountAsync(CancellationToken cancellationToken)
        {
            // Same query as GetExifCountAsync with the flag inverted; an image that has both EXIF
            // and non-EXIF thumbnails is counted by both methods.
            var db = _dbContextFactory.CreateDbContext();
            return await db.Thumbnails.AsNoTracking()
                .Where(t => !t.IsExif && db.ImageEntities.Any(i => i.Id == t.ImageEntityId && i.IsValidImage != false && i.AvailabilityState == ImageAvailabilityState.Available))
                .Select(t => t.ImageEntityId)
                .Distinct()
                .CountAsync(cancellationToken).ContinueWith
                (t =>
                {
                    db.Dispose();
                    return t.Result;
                }, TaskContinuationOptions.ExecuteSynchronously);
        }
        //---------------------------------------------------------------------------
    }
}
