/*
 * Stores face-detection output for a batch of images by linking each face region to a person and
 * saving the face with its encoding. Each face goes to the stored person whose encoding lies
 * within the configured distance threshold, or else to a new unnamed person. Under the shared
 * write semaphore, one context loads the batch's images, their XMP-WLPG metadata (used to suggest
 * names for overlapping faces) and every stored encoding that belongs to a person. After the lock
 * is released, processed results are recorded under "FacialRecognitionService", and a shared
 * counter of added faces triggers a full recluster once it reaches 75.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion;
using Microsoft.EntityFrameworkCore;

namespace SyreTo.Core.DataBase
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Processes facial recognition results.
        ///
        /// Face regions that overlap a named XMP-WLPG region of their image receive that name
        /// as a suggested WLPG person name before the faces are matched and persisted.
        /// </summary>
        public async Task<int> HandleFacialRecognitionResultAsync(
            List<FacialRecognitionResult> facialRecognitionResults,
            CancellationToken cancellationToken)
        {
            // A null list is rejected, but null entries inside it are tolerated and skipped by
            // every later loop.
            ArgumentNullException.ThrowIfNull(facialRecognitionResults);

            // An empty batch returns 0 without taking the write lock or opening a context.
            if (facialRecognitionResults.Count == 0)
                return 0;

            var savedCount = 0;
            var processedResults = new List<IPhotoProcessingResult>();
            // Kept outside the using block so the recluster counter can be updated after the lock
            // and context are gone.
            int facesAddedInThisCall = 0;

            // The lock covers only the read-match-save sequence; result bookkeeping and
            // reclustering run after it is released.
            await using (await AsyncSemaphoreLock.WaitAsync(this.WriteSemaphore, cancellationToken))
            using (var dbContext = this._dbContextFactory.CreateDbContext())
            {
                // Null results are dropped here because they would throw inside the Select.
                var imageIds = facialRecognitionResults
                    .Where(r => r != null)
                    .Select(r => r.WorkItemId)
                    .Distinct()
                    .ToList();
                // Only images that exist in the database are loaded; results whose WorkItemId has
                // no image are skipped later and not counted.
                var images = await dbContext.ImageEntities
                    .Where(i => imageIds.Contains(i.Id))
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Lookup by id lets the main loop both find an image and test that it exists.
                var imagesById = images.ToDictionary(i => i.Id);

                // Load XMP-WLPG MetaDataItems for this batch and thread them into the face-region matcher.
                // WLPG names act as "leader" reference labels: faces that overlap a named WLPG region receive
                // that name as a suggested identity.
                // The caller may already have set FaceRegion.SuggestedWLPGPersonName; names are applied here
                // as well so callers that bypass the queue manager still benefit from WLPG labels.
                var wlpgMetaItems = await dbContext.MetaDataItems
                    .AsNoTracking()
                    .Where(m => imageIds.Contains(m.ImageEntityId) && m.Group == "XMP-WLPG")
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Groups the WLPG items by image so each result can fetch its own list in one
                // lookup.
                var wlpgByImageId = new Dictionary<int, List<MetaDataItem>>();
                foreach (var m in wlpgMetaItems)
                {
                    if (!wlpgByImageId.TryGetValue(m.ImageEntityId, out var bucket))
                    {
                        bucket = new List<MetaDataItem>();
                        wlpgByImageId[m.ImageEntityId] = bucket;
                    }
                    bucket.Add(m);
                }

                foreach (var result in facialRecognitionResults)
                {
                    // Results with no faces skip name matching, but they still count as processed
                    // in the main loop when their image exists.
                    if (result == null || result.Faces.Count == 0)
                        continue;

                    if (wlpgByImageId.TryGetValue(result.WorkItemId, out var imageWlpgItems))
                    {
                        // Sets SuggestedWLPGPersonName on the face regions in place, and those
                        // values are read again when the face entities are built.
                        WlpgFaceRegionMatcher.ApplyWlpgNames(imageWlpgItems, result.Faces, 0.15f);
                        // Counts faces that now carry a name, including names the caller set
                        // before this call.
                        var namedCount = result.Faces.Count(f => !string.IsNullOrEmpty(f.SuggestedWLPGPersonName));
                        if (namedCount > 0)
                            this._liveGalleryLogger?.LogInformation(
                                $"[DatabaseService] WLPG name resolution: imageId={result.WorkItemId} faces={result.Faces.Count} named={namedCount}");
                    }
                }

                // Loads every stored encoding with its face and person, not just those for this
                // batch, so new faces are compared against the whole library.
                var encodingEntities = await dbContext.FaceEncodings
                    .Include(e => e.Face)
                    .ThenInclude(f => f.Person)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);

                var candidateEncodings = new List<(PersonEntity Person, float[] Encoding, bool HasUserSpecifiedIdentity)>(encodingEntities.Count);
                foreach (var encodingEntity in encodingEntities)
                {
                    // Encodings whose face has no assigned person cannot supply an identity, so
                    // they are left out of the candidates.
                    if (!encodingEntity.Face.PersonId.HasValue || encodingEntity.Face.Person == null)
                        continue;

                    var encodingArray = encodingEntity.EncodingData.ToFloatArray();
                    // The identity flag travels with the candidate so a match can be reported as
                    // one against a user-specified identity.
                    candidateEncodings.Add((encodingEntity.Face.Person, encodingArray, encodingEntity.Face.IsUserSpecifiedIdentity));
                }

                var personsByAny = await dbContext.People.ToListAsync(cancellationToken).ConfigureAwait(false);

                // Clustering groups same-person faces into the same PersonEntity.
                var facesToAdd = new List<FaceEntity>();
                var encodingsToAdd = new List<FaceEncodingEntity>();
                int totalFaceRegionsProcessed = 0;
                int matchedToExistingPersonCount = 0;
                int matchedToUserSpecifiedIdentityCount = 0;
                int createdPersonCount = 0;
                var matchedDistances = new List<double>();
                var unmatchedClosestDistances = new List<double>();
                int unmatchedWithoutCandidatesCount = 0;

                // Track WLPG name suggestions per person across the entire batch.
                var batchWlpgNameVotes = new Dictionary<PersonEntity, Dictionary<string, int>>();

                foreach (var result in facialRecognitionResults)
                {
                    if (result == null || !imagesById.TryGetValue(result.WorkItemId, out var imageRecord))
                        continue;

                    // Every region counts as processed, including those without an encoding, which
                    // always get a new person below.
                    foreach (var faceRegion in result.Faces)
                    {
                        totalFaceRegionsProcessed++;
                        PersonEntity? matchedPerson = null;
                        bool matchedByUserIdentity = false;
                        double bestDistanceForMatchedPerson = double.MaxValue;

                        if (faceRegion.Encoding != null && faceRegion.Encoding.Length > 0)
                        {
                            var evaluatedEncoding = faceRegion.Encoding;

                            var threshold = (float)_liveGallerySettings.FaceIdentityMatchingThreshold;
                            var closestDistanceForFace = double.MaxValue;

                            // Each candidate is compared, and two things are tracked: the closest
                            // distance overall for diagnostics, and the closest candidate that
                            // also passes the threshold check.
                            foreach (var candidate in candidateEncodings)
                            {
                                // Compute distance directly as double.
                                var distance = CalculateEuclideanDistance(evaluatedEncoding, candidate.Encoding);

                                if (distance < closestDistanceForFace)
                                    closestDistanceForFace = distance;

                                // The strict less-than keeps the earlier candidate on a tie, so
                                // the first of several equally close people wins.
                                if (IsEncodingWithinDistanceThreshold(evaluatedEncoding, candidate.Encoding, threshold) &&
                                    distance < bestDistanceForMatchedPerson)
                                {
                                    bestDistanceForMatchedPerson = distance;
                                    matchedPerson = candidate.Person;
                                    matchedByUserIdentity = candidate.HasUserSpecifiedIdentity;
                                }
                            }

                            // The three branches separate a match, a miss with candidates present,
                            // and a miss with an empty candidate list; only the middle case
                            // records a distance.
                            if (matchedPerson != null)
                            {
                                matchedToExistingPersonCount++;
                                matchedDistances.Add(bestDistanceForMatchedPerson);

                                if (matchedByUserIdentity)
                                {
                                    matchedToUserSpecifiedIdentityCount++;
                                }
                            }
                            else if (closestDistanceForFace != double.MaxValue)
                            {
                                unmatchedClosestDistances.Add(closestDistanceForFace);
                            }
                            else
                            {
                                unmatchedWithoutCandidatesCount++;
                            }
                        }

                        // With no match, or no encoding at all, a new person with an empty name is
                        // added to the context and saved with the faces.
                        if (matchedPerson == null)
                        {
                            matchedPerson = new PersonEntity
                            {
                                Name = string.Empty,
                                Description = string.Empty
                            };
                            dbContext.People.Add(matchedPerson);
                            createdPersonCount++;
                        }

                        // Records this face's suggested WLPG name against its person in the
                        // batch-wide vote table; a new person takes part like any other.
                        ApplySuggestedWlpgNameVote(matchedPerson, faceRegion.SuggestedWLPGPersonName, batchWlpgNameVotes);

                        // The region's X, Y, Width and Height become edges, so X=10 and Width=50
                        // give Left=10 and Right=60.
                        var faceEntity = new FaceEntity
                        {
                            ImageId = result.WorkItemId,
                            Left = faceRegion.X,
                            Top = faceRegion.Y,
                            Right = faceRegion.X + faceRegion.Width,
                            Bottom = faceRegion.Y + faceRegion.Height,
                            Yaw = faceRegion.Yaw,
                            Pitch = faceRegion.Pitch,
                            Roll = faceRegion.Roll,
                            Person = matchedPerson,
                            ClusterId = faceRegion.ClusterId,
                            CroppedFaceImagePath = faceRegion.CroppedFaceImagePath,
                            // Persist the WLPG name set by the caller or above.
                            SuggestedWLPGPersonName = faceRegion.SuggestedWLPGPersonName
                        };

                        // Faces are gathered and added to the context in one call after the loop.
                        facesToAdd.Add(faceEntity);

                        if (faceRegion.Encoding != null && faceRegion.Encoding.Length > 0)
                        {
                            // The encoding is linked by navigation to the unsaved face, so both
                            // rows are inserted together and the face key is filled in on save.
                            var encodingEntity = new FaceEncodingEntity
                            {
                                Face = faceEntity,
                                EncodingData = faceRegion.Encoding.ToByteArray()
                            };

                            encodingsToAdd.Add(encodingEntity);
                            // Adding the new encoding to the candidates lets later faces in the
                            // same call match it. For example, two shots of one stranger yield one
                            // new person, not two; the entry is marked as not user-specified.
                            candidateEncodings.Add((matchedPerson, faceRegion.Encoding, false));
                        }
                    }

                    processedResults.Add(result);
                }

                // New people are already tracked through Add, so one SaveChanges writes people,
                // faces and encodings together.
                if (facesToAdd.Count > 0) dbContext.Faces.AddRange(facesToAdd);
                if (encodingsToAdd.Count > 0) dbContext.FaceEncodings.AddRange(encodingsToAdd);
                if (facesToAdd.Count > 0 || encodingsToAdd.Count > 0)
                {
                    bool enableDiagnostics = this._liveGallerySettings?.EnableProcessingDiagnostics ?? false;
                    // The stopwatch exists only when diagnostics are on, and it times just the
                    // save.
                    var sw = enableDiagnostics ? System.Diagnostics.Stopwatch.StartNew() : null;
                    await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                    if (enableDiagnostics && sw != null)
                    {
                        sw.Stop();

                        // Averages and minimums fall back to 0.0 for empty lists, and the log
                        // prints "n/a" for those cases.
                        var avgMatchedDistance = matchedDistances.Count > 0 ? matchedDistances.Average() : 0.0;
                        var minClosestDistance = unmatchedClosestDistances.Count > 0 ? unmatchedClosestDistances.Min() : 0.0;
                        var avgClosestDistance = unmatchedClosestDistances.Count > 0 ? unmatchedClosestDistances.Average() : 0.0;
                        this._liveGalleryLogger?.LogInformation(
                            $"[DatabaseService] HandleFacialRecognitionResultAsync: Saved {facesToAdd.Count} faces, {encodingsToAdd.Count} encodings in {sw.ElapsedMilliseconds}ms " +
                            $"| Threshold={this._liveGallerySettings.FaceIdentityMatchingThreshold:F2} " +
                            $"| CandidatesStart={encodingEntities.Count} " +
                            $"| FacesProcessed={totalFaceRegionsProcessed} " +
                            $"| MatchedExisting={matchedToExistingPersonCount} " +
                            $"| MatchedManual={matchedToUserSpecifiedIdentityCount} " +
                            $"| NewPeopleCreated={createdPersonCount} " +
                            $"| AvgMatchDistance={(matchedDistances.Count > 0 ? avgMatchedDistance.ToString("F4") : "n/a")}");

                        this._liveGalleryLogger?.LogInformation(
                            $"[DatabaseService] HandleFacialRecognitionResultAsync: Non-match diagnostics " +
                            $"| Threshold={this._liveGallerySettings.FaceIdentityMatchingThreshold:F2} " +
                            $"| UnmatchedFaces={createdPersonCount} " +
                            $"| UnmatchedWithCandidates={unmatchedClosestDistances.Count} " +
                            $"| UnmatchedWithoutCandidates={unmatchedWithoutCandidatesCount} " +
                            $"| ClosestDistanceMin={(unmatchedClosestDistances.Count > 0 ? minClosestDistance.ToString("F4") : "n/a")} " +
                            $"| ClosestDistanceAvg={(unmatchedClosestDistances.Count > 0 ? avgClosestDistance.ToString("F4") : "n/a")}");
                    }
                }

                // Both values are captured inside the block because the context is disposed right
                // after it.
                facesAddedInThisCall = facesToAdd.Count;
                savedCount = processedResults.Count;
            }

            // Only results with a known image reach this point; bookkeeping is skipped when none
            // did.
            if (processedResults.Count > 0)
            {
                await AddImageProcessingServiceResultToEntityAsync(
                    processedResults,
                    "FacialRecognitionService",
                    cancellationToken).ConfigureAwait(false);

                // The counter is shared across calls and grows by faces saved here. For example,
                // 60 pending plus 20 new gives 80, which reaches the threshold.
                var pendingForRecluster = Interlocked.Add(ref this.pendingFaceReclusterCandidateCount, facesAddedInThisCall);
                if (pendingForRecluster >= 75)
                {
                    // The counter is reset before the recluster runs so the next calls start a
                    // fresh count.
                    Interlocked.Exchange(ref this.pendingFaceReclusterCandidateCount, 0);
                    // Reclustering reuses the same matching threshold as the per-face matching
                    // above.
                    var summary = await this.ReclusterFacePeopleAsync(
                        this._liveGallerySettings.FaceIdentityMatchingThreshold,
                        cancellationToken).ConfigureAwait(false);

                    this._liveGalleryLogger?.LogInformation(
                        $"[DatabaseService] Post-batch face recluster triggered: PendingFaces={pendingForRecluster} " +
                        $"| Threshold={this._liveGallerySettings.FaceIdentityMatchingThreshold:F2} " +
                        $"| Reassigned={summary.ReassignedFaces} | Clusters={summary.ClusterCount} " +
                        $"| OrphanUnnamedPeopleDeleted={summary.OrphanUnnamedPeopleDeleted}");
                }
            }

            // Returns the number of results handled, including faceless ones with a known image,
            // not the number of faces saved.
            return savedCount;
        }
    }
}
