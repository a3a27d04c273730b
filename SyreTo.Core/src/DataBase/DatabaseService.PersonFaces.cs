/*
 * Handles person and face maintenance: listing names, choosing a default person, renaming and
 * merging persons, moving faces between persons, clustering face embeddings, and re-scoring
 * automatic face identities. Every method creates its own short-lived context from
 * _dbContextFactory. Each method that writes holds WriteSemaphore for the whole operation, so
 * writes made through these methods never overlap. The bulk unassign and reassign calls use
 * ExecuteUpdateAsync, which runs in the database without loading entities. Merging, clustering and
 * rescoring load tracked entities and commit them with SaveChangesAsync.
 */
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.PostProcessing;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;

namespace SyreTo.Core.DataBase
{
    public partial class DatabaseService : IAsyncDisposable, IDisposable, IImageRepository
    {
        /// <summary>
        /// Filtering, de-duplication and sorting all run in the query. Null and empty names are
        /// dropped, but whitespace-only names are kept because IsNullOrEmpty does not trim.
        /// </summary>
        public async Task<List<string>> GetAllPersonNamesAsync()
        {
            await using var context = _dbContextFactory.CreateDbContext();

            return await context.People
                .AsNoTracking()
                .Select(p => p.Name)
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct()
                .OrderBy(name => name)
                .ToListAsync();
        }

        /// <summary>
        /// Takes the person with the highest face count; on a tie, whichever row the database
        /// returns first wins. With no persons at all it returns 1, so callers get 1 even if no
        /// person has that id.
        /// </summary>
        public async Task<int> GetPersonIdWithMostFacesAsync(CancellationToken cancellationToken = default)
        {
            await using var context = _dbContextFactory.CreateDbContext();

            var personWithMostFaces = await context.People
                .Include(p => p.Faces)
                .OrderByDescending(p => p.Faces.Count)
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

            return personWithMostFaces?.Id ?? 1;
        }

        public async Task UpdatePersonNameAsync(int personId, string newName, CancellationToken cancellationToken = default)
        {
            await using (await AsyncSemaphoreLock.WaitAsync(WriteSemaphore))
            {
                await using var context = _dbContextFactory.CreateDbContext();

                // An unknown id is ignored silently; nothing is saved.
                var person = await context.People.FirstOrDefaultAsync(p => p.Id == personId, cancellationToken).ConfigureAwait(false);
                if (person is not null)
                {
                    // The name is trimmed, so "  Ann " is stored as "Ann". A whitespace-only name
                    // becomes "", which GetAllPersonNamesAsync then leaves out.
                    person.Name = newName.Trim();
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task MergePersonsAsync(int fromPersonId, int toPersonId, CancellationToken cancellationToken = default)
        {
            // Without this early return, the person would receive its own faces and then be
            // deleted.
            if (fromPersonId == toPersonId)
                return;

            await using (await AsyncSemaphoreLock.WaitAsync(WriteSemaphore))
            {
                await using var context = _dbContextFactory.CreateDbContext();

                // Faces must be included here, or the loop below would see an empty collection and
                // move nothing.
                var fromPerson = await context.People
                    .Include(p => p.Faces)
                    .FirstOrDefaultAsync(p => p.Id == fromPersonId, cancellationToken).ConfigureAwait(false);

                var toPerson = await context.People
                    .FirstOrDefaultAsync(p => p.Id == toPersonId, cancellationToken).ConfigureAwait(false);

                // If either person is missing, nothing changes. Otherwise the face moves and the
                // deletion are committed together in one SaveChangesAsync.
                if (fromPerson is not null && toPerson is not null)
                {
                    foreach (var face in fromPerson.Faces)
                        face.PersonId = toPersonId;

                    context.People.Remove(fromPerson);
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<int> UnassignFacesByIdsAsync(IEnumerable<int> faceIds)
        {
            if (faceIds == null) return 0;

            // Duplicates and non-positive ids are removed. For example, [3, 3, 0, 5] becomes [3,
            // 5]. The method returns 0 for null or empty input without taking the lock.
            var ids = faceIds.Distinct().Where(id => id > 0).ToList();
            if (ids.Count == 0) return 0;

            await using (await AsyncSemaphoreLock.WaitAsync(WriteSemaphore))
            {
                await using var context = _dbContextFactory.CreateDbContext();

                // Устанавливаем PersonId = null для указанных лиц (только затронутые записи)
                var affected = await context.Faces
                    .Where(f => ids.Contains(f.Id))
                    .ExecuteUpdateAsync(setters => setters.SetProperty(f => f.PersonId, (int?)null)).ConfigureAwait(false);

                // This is the number of rows the database reports as updated. Ids that do not
                // exist are not counted.
                return affected;
            }
        }

        public async Task<bool> ReassignFacesByPathsAsync(IEnumerable<string> faceImagePaths, int targetPersonId, CancellationToken cancellationToken = default)
        {
            if (faceImagePaths == null)
            return false;

            // Distinct uses default string equality, so paths that differ only in case count as
            // different entries.
            var paths = faceImagePaths.Distinct().Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            if (paths.Count == 0) return false;

            await using (await AsyncSemaphoreLock.WaitAsync(WriteSemaphore))
            {
                await using var context = _dbContextFactory.CreateDbContext();

                // Checking first keeps faces from being pointed at a person id that has no row.
                var personExists = await context.People.AsNoTracking().AnyAsync(p => p.Id == targetPersonId, cancellationToken).ConfigureAwait(false);
                if (!personExists)
                {
                    return false;
                }

                // Setting IsUserSpecifiedIdentity marks these as manual links, and
                // RescoreFaceIdentitiesAsync skips such faces. The method returns false when no
                // stored path matches.
                var affected = await context.Faces
                    .Where(f => paths.Contains(f.CroppedFaceImagePath))
                    .ExecuteUpdateAsync(s =>
                        s.SetProperty(f => f.PersonId, targetPersonId)
                         .SetProperty(f => f.IsUserSpecifiedIdentity, true), cancellationToken)
                    .ConfigureAwait(false);

                return affected > 0;
            }
        }

        public async Task UpdateFaceEmbeddingsAsync(CancellationToken cancellationToken)
        {
            await using (await AsyncSemaphoreLock.WaitAsync(WriteSemaphore))
            {
                await using var context = _dbContextFactory.CreateDbContext();

                // A new clustering service is built on each call with a fixed 0.75 setting.
                var _clusteringService = new FaceClusteringService(_liveGalleryLogger, 0.75);

                var embeddings = await context.Faces
                    .Select(face => new FaceEmbeddingEntity
                    {
                        FaceId = face.Id,
                        Encoding = face.FaceEncoding.EncodingData
                    }).ToListAsync(cancellationToken);

                // The result is keyed by face id, and each value is the cluster id written back
                // below.
                var clusters = await _clusteringService.ClusterFacesAsync(embeddings, cancellationToken);

                var clusterFaceIds = clusters.Keys.ToList();
                // Only faces that appear in the result are loaded and tracked. Every other face
                // keeps its previous ClusterId.
                var faces = await context.Faces.Where(face => clusterFaceIds.Contains(face.Id)).ToListAsync(cancellationToken);

                foreach (var face in faces)
                {
                    if (clusters.TryGetValue(face.Id, out var clusterId))
                    {
                        face.ClusterId = clusterId;
                    }
                }

                await context.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Пересчитывает привязку неподтвержденных (автоматически распознанных) лиц к существующим персонам
        /// по текущему порогу схожести. Ручные привязки (IsUserSpecifiedIdentity = true) не трогает.
        /// Используется, когда точность/порог меняется без запуска нейросети заново.
        /// </summary>
        public async Task<int> RescoreFaceIdentitiesAsync(double threshold, CancellationToken cancellationToken = default)
        {
            // Unlike the other write methods, this one can be cancelled while it is still waiting
            // for the lock.
            await using (await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken))
            {
                await using var context = _dbContextFactory.CreateDbContext();

                // These are tracked candidates: automatic links or unassigned faces that have an
                // encoding. Their PersonId may be overwritten below.
                var candidateFaces = await context.Faces.Include(face => face.FaceEncoding)
                    .Where(face => !face.IsUserSpecifiedIdentity && face.FaceEncoding != null)
                    .ToListAsync(cancellationToken).ConfigureAwait(false);

                // The reference set holds every encoding whose face currently has a person,
                // including the candidates themselves. It is read once, so reassignments made
                // during this pass do not affect later matches in the same pass.
                var personEncodings = await context.FaceEncodings.AsNoTracking()
                    .Include(encoding => encoding.Face)
                    .Where(encoding => encoding.Face.PersonId != null)
                    .ToListAsync(cancellationToken).ConfigureAwait(false);

                var personVectors = new List<(int FaceId, int PersonId, float[] Vector)>(personEncodings.Count);
                foreach (var encoding in personEncodings)
                {
                    // This guards Value below; the query filter should already exclude these.
                    if (!encoding.Face.PersonId.HasValue)
                        continue;

                    var vector = encoding.EncodingData.ToFloatArray();
                    personVectors.Add((encoding.Face.Id, encoding.Face.PersonId.Value, vector));
                }

                int updatedCount = 0;
                foreach (var face in candidateFaces)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var vector = face.FaceEncoding!.EncodingData.ToFloatArray();

                    int? newPersonId = null;
                    double bestDistance = double.MaxValue;

                    // This is a nearest-neighbour search. References that fail the threshold check
                    // are skipped, and among the rest the smallest Euclidean distance wins. The
                    // strict < keeps the first reference found on a tie.
                    foreach (var person in personVectors)
                    {
                        // A face is never matched against its own encoding.
                        if (person.FaceId == face.Id)
                            continue;

                        if (!IsEncodingWithinDistanceThreshold(vector, person.Vector, threshold))
                            continue;

                        double distance = CalculateEuclideanDistance(vector, person.Vector);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            newPersonId = person.PersonId;
                        }
                    }

                    // If no reference passes, newPersonId stays null and the face becomes
                    // unassigned. For example, a face on person 4 whose only close reference
                    // (distance 0.5, within threshold) belongs to person 7 moves to 7 and counts
                    // as 1. If nothing passes, 4 becomes null and is also counted.
                    if (newPersonId != face.PersonId)
                    {
                        face.PersonId = newPersonId;
                        updatedCount++;
                    }
                }

                // The database is saved only when at least one face changed.
                if (updatedCount > 0)
                {
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }

                return updatedCount;
            }
        }
    }
}
