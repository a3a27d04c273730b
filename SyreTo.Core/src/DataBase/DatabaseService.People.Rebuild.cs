/*
 * Reassigns automatically detected faces to people by greedy nearest-match clustering on stored
 * face encodings, while faces marked as user-specified keep their person and serve as fixed
 * anchors. Under the write semaphore, every automatic assignment is cleared, then automatic faces
 * are walked in Id order: each one joins the closest cached encoding within the threshold or
 * founds a new unnamed person, and its own encoding joins the cache so later faces can match it.
 * Each assignment also feeds a per-person tally of suggested names that can rename unnamed people.
 * After saving, people left with no faces, name or description are deleted. The static distance
 * and vote helpers hold no state of their own.
 */
using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace SyreTo.Core.DataBase
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Rebuilds automatic face-to-person assignments using pairwise Euclidean matching.
        /// Manual identity mappings are protected as write anchors, while automatic mappings are rewritten.
        /// </summary>
        public async Task<FaceIdentityRebuildSummary> RebuildAutomaticFaceIdentitiesAsync( double threshold, CancellationToken cancellationToken = default )
        {
            // Summary counters are filled in as the rebuild runs and returned at the end, after
            // the completion log.
            var output = new FaceIdentityRebuildSummary();

            // Clamps to the range 0.1 to 1.0 and rounds to two places, so 0.05 becomes 0.1, 1.7
            // becomes 1.0 and 0.456 becomes 0.46; the rounded value is used both for matching and
            // in the log lines.
            threshold = Math.Round( Math.Clamp( threshold, 0.1d,1.0d ), 2, MidpointRounding.AwayFromZero );

            // All reads, edits and both saves happen while this lock is held, so other callers
            // taking the same semaphore wait until the rebuild has finished.
            await using (var _ = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken))
            {
            using var context = _dbContextFactory.CreateDbContext();

            // baseline diagnostics
            output.PeopleBefore = await context.People.AsNoTracking().CountAsync( cancellationToken ).ConfigureAwait(false);

            // Loads every face with its encoding and person as tracked entities, so the edits
            // below are written by SaveChangesAsync; ordering by Id fixes the greedy matching
            // order, which makes the resulting clusters repeatable.
            var faces = await context.Faces
                .Include( face => face.FaceEncoding )
                .Include( face => face.Person )
                .OrderBy( face => face.Id )
                .ToListAsync( cancellationToken ).ConfigureAwait(false);

            output.TotalFaces = faces.Count;

            // A manual face must have both a person and an encoding to act as an anchor; manual
            // faces without a person are neither anchored nor rewritten.
            var manualFaces = faces.Where( face =>
                    face.IsUserSpecifiedIdentity &&
                    face.PersonId.HasValue &&
                    face.FaceEncoding != null)
                .ToList();

            // Automatic faces without an encoding are left out here, so they are never cleared and
            // keep whatever person they had.
            var automaticFaces = faces.Where( face =>
                    !face.IsUserSpecifiedIdentity &&
                    face.FaceEncoding != null)
                .ToList();

            output.ManualProtectedFaces = manualFaces.Count;
            output.TotalAutomaticFacesConsidered = automaticFaces.Count;

            // Capture pre-rebuild automatic assignments to count reassignments.
            var previousAutomaticPersonIdsByFaceId = automaticFaces.ToDictionary( face => face.Id, face => face.PersonId );

            // Tally of suggested names per person entity, shared across all faces in this run so
            // votes accumulate as more faces join the same person.
            var suggestedWlpgNameVotesByPerson = new Dictionary<PersonEntity, Dictionary<string, int>>();

            // reset automatic assignments before rebuilding
            foreach (var face in automaticFaces)
            {
                // Only faces that actually had a person count as cleared.
                if (face.PersonId.HasValue)
                {
                    output.ClearedAssignmentsCount++;
                }
                face.Person = null;
                face.PersonId = null;
            }

            // Holds the manual anchors first, then each automatic face once it has been assigned;
            // IsManualAnchor tells them apart, and the capacity covers both kinds.
            var manualMatchCache = new List<(PersonEntity Person, float[] FaceEncoding, bool IsManualAnchor)>( faces.Count );

            foreach (var manualFace in manualFaces)
            {
                if (manualFace.Person == null || manualFace.FaceEncoding == null)
                    continue;

                // Each anchor encoding is converted to floats once here instead of on every
                // comparison.
                var manualEncoding = manualFace.FaceEncoding.EncodingData.ToFloatArray();
                manualMatchCache.Add( (manualFace.Person, manualEncoding, true) );
            }

            // for ALL automatic faces,
            // 1. try to find a match to a person in the manual match cache
            // 2. if there is a match, assign the facee to that person
            // 3. if there is no match, create a new person, and add that person/face to the manual match cache
            _liveGalleryLogger?.LogInformation(
                $"[{nameof( DatabaseService )}] {nameof( RebuildAutomaticFaceIdentitiesAsync )}: start | Threshold={threshold:F2} | TotalFaces={output.TotalFaces} | AutomaticFaces={output.TotalAutomaticFacesConsidered} | ProtectedManualFaces={output.ManualProtectedFaces} | PeopleBefore={output.PeopleBefore}",
                nameof( RebuildAutomaticFaceIdentitiesAsync ) );

            foreach (var face in automaticFaces)
            {
                // Cancellation is checked only between faces; throwing here skips both saves, so
                // nothing from this run is written.
                cancellationToken.ThrowIfCancellationRequested();

                if (face.FaceEncoding == null)
                    continue;

                var candidateEncoding = face.FaceEncoding.EncodingData.ToFloatArray();
                PersonEntity? assignedPerson = null;
                var assignedToManualAnchor = false;
                // Starting at double.MaxValue means the first entry within the threshold always
                // becomes the current best.
                var bestDistance = double.MaxValue;

                foreach (var matchCacheEntry in manualMatchCache)
                {
                    // Example with threshold 0.6: an anchor for A at distance 0.5 and a cached
                    // face of B at 0.4 both pass, and B wins as the closer one; because only a
                    // strictly smaller distance replaces the best, equal distances keep the
                    // earlier entry, and anchors sit at the front of the cache.
                    if (!IsEncodingWithinDistanceThreshold( candidateEncoding, matchCacheEntry.FaceEncoding, threshold ))
                        continue;

                    var distance = CalculateEuclideanDistance( candidateEncoding, matchCacheEntry.FaceEncoding );
                    if (distance >= bestDistance)
                        continue;

                    bestDistance = distance;
                    assignedPerson = matchCacheEntry.Person;
                    assignedToManualAnchor = matchCacheEntry.IsManualAnchor;
                }

                // The lookup cannot miss, because the dictionary was built from the same list
                // being iterated.
                var previousPersonId = previousAutomaticPersonIdsByFaceId[face.Id];

                if (assignedPerson == null)
                {
                    // An unmatched face founds a person with an empty name and description, which
                    // leaves it open to name voting and to the orphan cleanup.
                    var newPerson = new PersonEntity
                    {
                        Name = string.Empty,
                        Description = string.Empty
                    };

                    context.People.Add( newPerson );
                    face.Person = newPerson;
                    face.PersonId = newPerson.Id;
                    // Caching the new person's encoding lets later similar faces join this person
                    // instead of each founding their own.
                    manualMatchCache.Add( (newPerson, candidateEncoding, false) );

                    // Founding a new person always counts as a reassignment, even when the face
                    // had a person before, because the new person cannot be that earlier one.
                    output.NewPeopleCreated++;
                    output.ReassignedFacesCount++;
                }
                else
                {
                    face.Person = assignedPerson;
                    face.PersonId = assignedPerson.Id;
                    // Every matched face also becomes a cache entry, so a cluster can grow by
                    // chaining: a face within the threshold of any member joins it, even when it
                    // is far from the anchor.
                    manualMatchCache.Add( (assignedPerson, candidateEncoding, false) );

                    if (assignedToManualAnchor)
                        output.MatchedToManualAnchorCount++;

                    // Compares against the Id captured before clearing; a face that had person 7
                    // and matches person 7 again is not counted.
                    if (previousPersonId != assignedPerson.Id)
                        output.ReassignedFacesCount++;
                }

                // Preserve existing assist behavior: only unnamed people can inherit vote leader.
                ApplySuggestedWlpgNameVote( face.Person, face.SuggestedWLPGPersonName, suggestedWlpgNameVotesByPerson );
            }

            // The first save writes the assignments and the new people; it has to come before the
            // orphan query, which runs in the database and sees only saved state.
            await context.SaveChangesAsync( cancellationToken ).ConfigureAwait(false);

            // Cleanup orphaned unnamed people after reassignment.
            var orphanUnnamedPeople = await context.People
                .Where( person => !person.Faces.Any() && string.IsNullOrEmpty( person.Name ) && string.IsNullOrEmpty( person.Description ) )
                .ToListAsync( cancellationToken ).ConfigureAwait(false);

            // Only people with no faces and with both name and description empty are deleted, so
            // named or described people left without faces are kept.
            if (orphanUnnamedPeople.Count > 0)
            {
                context.People.RemoveRange( orphanUnnamedPeople );
                output.OrphanUnnamedPeopleDeleted = orphanUnnamedPeople.Count;
                await context.SaveChangesAsync( cancellationToken ).ConfigureAwait(false);
            }

            // Counted after any deletions, so PeopleAfter reflects the cleanup.
            output.PeopleAfter = await context.People.AsNoTracking().CountAsync( cancellationToken ).ConfigureAwait(false);
            }

            // complete logging
            _liveGalleryLogger?.LogInformation(
                $"[{nameof( DatabaseService )}] {nameof( RebuildAutomaticFaceIdentitiesAsync )}: complete | Threshold={threshold:F2} | ReassignedFaces={output.ReassignedFacesCount} | ClearedAssignments={output.ClearedAssignmentsCount} | NewPeopleCreated={output.NewPeopleCreated} | OrphanUnnamedPeopleDeleted={output.OrphanUnnamedPeopleDeleted} | MatchedToManualAnchor={output.MatchedToManualAnchorCount} | PeopleBefore={output.PeopleBefore} | PeopleAfter={output.PeopleAfter}",
                nameof( RebuildAutomaticFaceIdentitiesAsync ) );

            return output;
        }

        /// <summary>
        /// Square root of the summed squared differences, accumulated in double; [0,0] against
        /// [3,4] gives 5. Null arrays or unequal lengths throw, and such an exception propagates
        /// out of the rebuild before anything is saved.
        /// </summary>
        internal static double CalculateEuclideanDistance( float[] left, float[] right )
        {
            if (left == null)
                throw new ArgumentNullException( nameof( left ) );
            if (right == null)
                throw new ArgumentNullException( nameof( right ) );
            if (left.Length != right.Length)
                throw new ArgumentException( "Face embeddings must have equal lengths." );

            double sumSquares = 0;

            for (int index = 0; index < left.Length; index++)
            {
                double delta = left[index] - right[index];
                sumSquares += delta * delta;
            }

            return Math.Sqrt( sumSquares );
        }

        /// <summary>
        /// The bound is inclusive, so a distance exactly equal to the threshold matches; a
        /// threshold of zero or below never matches, although the rebuild's clamp keeps it at 0.1
        /// or more.
        /// </summary>
        internal static bool IsEncodingWithinDistanceThreshold( float[] left, float[] right, double threshold )
        {
            if (threshold <= 0d)
                return false;

            var distance = CalculateEuclideanDistance( left, right );
            return distance <= threshold;
        }

        /// <summary>
        /// Selects the most frequently suggested WLPG name using case-insensitive counting.
        /// Ties are resolved by ordinal-ignore-case lexical ordering for deterministic output.
        /// </summary>
        internal static string SelectMostFrequentSuggestedWlpgName( IReadOnlyCollection<string> suggestedNames )
        {
            ArgumentNullException.ThrowIfNull( suggestedNames );

            // With the case-insensitive comparer, the first spelling seen becomes the key: "ann"
            // and " Ann " both count toward "ann".
            var voteCounts = new Dictionary<string, int>( StringComparer.OrdinalIgnoreCase );

            foreach (var rawName in suggestedNames)
            {
                if (string.IsNullOrWhiteSpace( rawName ))
                    continue;

                // Names are trimmed before counting, so surrounding spaces do not split a name's
                // votes.
                var normalizedName = rawName.Trim();

                if (voteCounts.TryGetValue( normalizedName, out var existingCount ))
                {
                    voteCounts[normalizedName] = existingCount + 1;
                }
                else
                {
                    voteCounts[normalizedName] = 1;
                }
            }

            if (voteCounts.Count == 0)
                return string.Empty;

            // Starting from count 0 and an empty name lets the first entry win, because every
            // stored count is at least 1.
            var bestCount = 0;
            var bestName = string.Empty;

            foreach (var voteEntry in voteCounts)
            {
                var isHigherCount = voteEntry.Value > bestCount;
                // Example with counts bob=2, Ann=2, cy=1: bob is taken first, Ann replaces it on
                // the tie because it sorts earlier ignoring case, and cy is skipped, giving "Ann"
                // whatever the enumeration order.
                var isTieWithSmallerName = voteEntry.Value == bestCount &&
                    string.Compare( voteEntry.Key, bestName, StringComparison.OrdinalIgnoreCase ) < 0;

                if (!isHigherCount && !isTieWithSmallerName)
                    continue;

                bestCount = voteEntry.Value;
                bestName = voteEntry.Key;
            }

            return bestName;
        }

        /// <summary>
        /// Selects the most frequently suggested WLPG name from an existing vote-count map.
        /// Uses the same deterministic tie-breaker as <see cref="SelectMostFrequentSuggestedWlpgName" />.
        /// </summary>
        internal static string SelectMostFrequentSuggestedWlpgNameFromCounts( IReadOnlyDictionary<string, int> counts )
        {
            // Keys are compared as given, so a map built with a case-sensitive comparer counts
            // spellings that differ only by case separately.
            ArgumentNullException.ThrowIfNull( counts );

            if (counts.Count == 0)
                return string.Empty;

            var bestCount = 0;
            var bestName = string.Empty;

            // An entry with a count of zero or below never wins, since it neither exceeds 0 nor
            // sorts before the empty name, so such a map yields an empty string.
            foreach (var existing in counts)
            {
                var isHigherCount = existing.Value > bestCount;
                var isTieWithSmallerName = existing.Value == bestCount &&
                                            string.Compare( existing.Key, bestName, StringComparison.OrdinalIgnoreCase ) < 0;

                if (!isHigherCount && !isTieWithSmallerName)
                    continue;

                bestCount = existing.Value;
                bestName = existing.Key;
            }

            return bestName;
        }

        internal static void ApplySuggestedWlpgNameVote(
            PersonEntity person,
            string? suggestedWlpgPersonName,
            Dictionary<PersonEntity, Dictionary<string, int>> votesByPerson )
        {
            ArgumentNullException.ThrowIfNull( person );
            ArgumentNullException.ThrowIfNull( votesByPerson );

            // Keep explicit manual names untouched.
            if (!string.IsNullOrWhiteSpace( person.Name ) && !votesByPerson.ContainsKey( person ))
                return;

            // Reaching this point means the person is unnamed or already has a tally from this
            // run, so a name set by an earlier vote can still change; the tally is created on
            // first use with case-insensitive keys, even when this face brings no suggestion.
            if (!votesByPerson.TryGetValue( person, out var voteCounts ) || voteCounts == null)
            {
                voteCounts = new Dictionary<string, int>( StringComparer.OrdinalIgnoreCase );
                votesByPerson[person] = voteCounts;
            }

            // Record vote for this face's suggested name if present
            if (!string.IsNullOrWhiteSpace( suggestedWlpgPersonName ))
            {
                // Trimmed so that " Ann" and "Ann" count as one vote target.
                var normalizedSuggestedName = suggestedWlpgPersonName.Trim();

                if (voteCounts.TryGetValue( normalizedSuggestedName, out var count ))
                {
                    voteCounts[normalizedSuggestedName] = count + 1;
                }
                else
                {
                    voteCounts[normalizedSuggestedName] = 1;
                }
            }

            // Find the most frequent suggested name across all votes on this person
            var bestName = SelectMostFrequentSuggestedWlpgNameFromCounts( voteCounts );

            // Apply the most frequent name
            if (!string.IsNullOrWhiteSpace( bestName ))
            {
                // This sets Name; the person keeps its tally, so later votes still count and the
                // current leader replaces the name.
                person.Name = bestName;
            }
        }
    }
}
