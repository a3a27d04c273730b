/*
 * Reads people and face counts, and regroups faces into people by comparing their stored
 * encodings. The recluster step holds WriteSemaphore for its whole database phase. It loads every
 * face that has an encoding and compares each pair. It keeps a union-find parent array, groups
 * faces by root, and then picks one person for each group. Faces the user assigned by hand are
 * never moved. Afterwards, people left with no faces and no name or description are deleted.
 */
namespace SyreTo.Core.DataBase
{
    using SyreTo.Core.Models;
    using Microsoft.EntityFrameworkCore;

    public partial class DatabaseService
    {
        /// <summary>
        /// Each person comes with their faces and each face's image, sorted by name.
        /// </summary>
        public async Task<List<PersonEntity>> GetPeopleAsync(CancellationToken cancellationToken = default)
        {
            using var context = this._dbContextFactory.CreateDbContext();
            return await context.People
                .AsNoTracking()
                .Include(p => p.Faces)
                    .ThenInclude(f => f.Image)
                .OrderBy(p => p.Name)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A negative offset becomes 0 and a non-positive page size becomes 50. People with the
        /// most faces come first, and ties are sorted by name. This method takes no cancellation
        /// token.
        /// </summary>
        public async Task<List<PersonEntity>> GetPeopleSegmentAsync(int offset, int pageSize)
        {
            if (offset < 0) offset = 0;
            if (pageSize <= 0) pageSize = 50;

            using var context = this._dbContextFactory.CreateDbContext();

            var result = await context.People
                .AsNoTracking()
                .Include(p => p.Faces)
                .OrderByDescending(p => p.Faces.Count)
                .ThenBy(p => p.Name)
                .Skip(offset)
                .Take(pageSize)
                .ToListAsync();
            return result;
        }

        public async Task<int> GetTotalPeopleCountAsync()
        {
            using var context = this._dbContextFactory.CreateDbContext();

            var result = await context.People
                .AsNoTracking()
                .CountAsync();
            
            return result;
        }

        public async Task<int> GetTotalFaceCountAsync(CancellationToken cancellationToken = default)
        {
            using var context = this._dbContextFactory.CreateDbContext();

            return await context.Faces
                .AsNoTracking()
                .CountAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The threshold is clamped to 0.1–1.0 and then rounded to two places. For example, 0.456
        /// becomes 0.46, 1.7 becomes 1.0 and 0.05 becomes 0.1.
        /// </summary>
        public async Task<FaceIdentityReclusterSummary> ReclusterFacePeopleAsync(double threshold, CancellationToken cancellationToken = default)
        {
            var output = new FaceIdentityReclusterSummary();

            threshold = Math.Round(Math.Clamp(threshold, 0.1d, 1.0d), 2, MidpointRounding.AwayFromZero);

            await using (await AsyncSemaphoreLock.WaitAsync(this.WriteSemaphore, cancellationToken))
            {
                using var context = this._dbContextFactory.CreateDbContext();

                // Faces are loaded with tracking, so the PersonId changes below are saved by
                // SaveChangesAsync. Sorting by Id keeps each list index tied to the same face on
                // every run.
                var allFaces = await context.Faces
                    .Include(face => face.FaceEncoding)
                    .Include(face => face.Person)
                    .Where(face => face.FaceEncoding != null)
                    .OrderBy(face => face.Id)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);

                output.TotalFacesConsidered = allFaces.Count;
                // With zero or one face there is nothing to compare. The method returns here,
                // which skips the orphan clean-up and the summary log.
                if (allFaces.Count <= 1)
                {
                    return output;
                }

                // Each face starts as its own root. UnionRoots joins the sets of a matching pair,
                // and FindRoot later reads the group for each face.
                var parent = new int[allFaces.Count];
                for (int i = 0; i < allFaces.Count; i++)
                {
                    parent[i] = i;
                }

                var embeddings = new List<float[]>(allFaces.Count);
                foreach (var face in allFaces)
                {
                    var embedding = face.FaceEncoding.EncodingData.ToFloatArray();
                    embeddings.Add(embedding);
                }

                // Every unordered pair is compared once, so the cost grows with the square of the
                // face count. Cancellation is checked once per outer row.
                for (int i = 0; i < allFaces.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    for (int j = i + 1; j < allFaces.Count; j++)
                    {
                        if (IsEncodingWithinDistanceThreshold(embeddings[i], embeddings[j], threshold))
                        {
                            UnionRoots(parent, i, j);
                        }
                    }
                }

                var clusters = new Dictionary<int, List<FaceEntity>>();
                for (int i = 0; i < allFaces.Count; i++)
                {
                    var root = FindRoot(parent, i);
                    if (!clusters.TryGetValue(root, out var faces))
                    {
                        faces = [];
                        clusters[root] = faces;
                    }

                    faces.Add(allFaces[i]);
                }

                output.ClusterCount = clusters.Count;

                // For each cluster, hand-assigned identities win. Otherwise the most common
                // existing PersonId is used.
                foreach (var clusterEntry in clusters)
                {
                    var clusterFaces = clusterEntry.Value;
                    var manualPeople = clusterFaces
                        .Where(face => face.IsUserSpecifiedIdentity && face.PersonId.HasValue)
                        .ToList();

                    int? targetPersonId;
                    targetPersonId = default;

                    if (manualPeople.Count > 0)
                    {
                        var distinctManualIds = manualPeople.Where(face => face.PersonId.HasValue)
                                 .Select(face => face.PersonId!.Value)
                                 .Distinct()
                                 .OrderBy(id => id)
                                 .ToList();

                        // The lowest hand-assigned id wins. For example, manual ids 7 and 3 give a
                        // target of 3, and the cluster is counted as a conflict.
                        targetPersonId = distinctManualIds.FirstOrDefault();

                        if (distinctManualIds.Count > 1)
                        {
                            output.ClustersWithManualIdentityConflict++;
                        }
                    }
                    else
                    {
                        // Ties go to the smaller id. For example, two faces on person 5 and two on
                        // person 2 give a target of 2. If no face has a PersonId, the result is
                        // null.
                        targetPersonId = clusterFaces
                            .Where(face => face.PersonId.HasValue)
                            .GroupBy(face => face.PersonId!.Value)
                            .OrderByDescending(group => group.Count())
                            .ThenBy(group => group.Key)
                            .Select(group => (int?)group.Key)
                            .FirstOrDefault();
                    }

                    if (targetPersonId == null)
                    {
                        // The new person is saved at once so the database assigns the Id the faces
                        // need.
                        var newPerson = new PersonEntity { Name = string.Empty, Description = string.Empty };
                        context.People.Add(newPerson);
                        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                        targetPersonId = newPerson.Id;
                        output.NewPeopleCreated++;
                    }

                    foreach (var face in clusterFaces)
                    {
                        // Hand-assigned faces keep their PersonId even when it differs from the
                        // target in a conflict cluster.
                        if (face.IsUserSpecifiedIdentity)
                        {
                            output.ManualFacesProtected++;
                            continue;
                        }

                        if (face.PersonId != targetPersonId)
                        {
                            face.PersonId = targetPersonId;
                            output.ReassignedFaces++;
                        }
                    }
                }

                // New people were already saved above, so this save is only needed when faces
                // changed.
                if (output.ReassignedFaces > 0)
                {
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }

                // This removes every faceless person with an empty name and description, not only
                // the ones made above. That includes a person created for a cluster whose faces
                // were all hand-assigned and therefore never moved to it.
                var orphanUnnamedPeople = await context.People
                    .Where(person => !person.Faces.Any() &&
                                     string.IsNullOrEmpty(person.Name) &&
                                     string.IsNullOrEmpty(person.Description))
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (orphanUnnamedPeople.Count > 0)
                {
                    context.People.RemoveRange(orphanUnnamedPeople);
                    output.OrphanUnnamedPeopleDeleted = orphanUnnamedPeople.Count;
                    await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // Runs after the lock is released. The threshold logged is the clamped and rounded
            // value.
            _liveGalleryLogger?.LogInformation(
                $"[DatabaseService] ReclusterFacePeopleAsync: Threshold={threshold:F2} | Faces={output.TotalFacesConsidered} | Clusters={output.ClusterCount} | Reassigned={output.ReassignedFaces} | ManualProtected={output.ManualFacesProtected} | ManualConflictClusters={output.ClustersWithManualIdentityConflict} | NewPeopleCreated={output.NewPeopleCreated} | OrphanUnnamedPeopleDeleted={output.OrphanUnnamedPeopleDeleted}",
                caller: nameof(ReclusterFacePeopleAsync));

            return output;
        }

        /// <summary>
        /// Returns null when no person has the id, despite the non-nullable return type. The entity
        /// is untracked.
        /// </summary>
        public async Task<PersonEntity> GetPersonByIdAsync(int personId)
        {
            using var context = this._dbContextFactory.CreateDbContext();
            var person = await context.People
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == personId)
                .ConfigureAwait(false);
            return person;
        }
    }
}
