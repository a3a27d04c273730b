/*
 * Declares the database calls that the ingestion pipeline makes: lookups of stored images and
 * source directories, one Handle…ResultAsync method per stage that takes a list of that stage's
 * results, and the statistics queries behind folder and service totals. Each result handler takes
 * a list, so a single call can store a whole batch.
 */
using System.Linq.Expressions;
using SyreTo.Core.DataBase;
using SyreTo.Core.Models;

namespace SyreTo.Core.Interfaces;

/// <summary>
/// The database operations the ingestion pipeline uses; implemented by DataBase.DatabaseService.
/// </summary>
public interface IImageRepository
{
    /// <summary>
    /// The predicate is an expression tree rather than a delegate, so an implementation can turn it
    /// into part of the database query instead of filtering rows after loading them.
    /// </summary>
    Task<List<ImageEntity>> GetImagesByPredicateAsync(Expression<Func<ImageEntity, bool>> predicate,
        CancellationToken cancellationToken, int? maxItems = null, bool includeThumbnailItems = false);

    Task<HashSet<string>> GetExistingImagePathsForMediaSourceDirectoryEntityAsync(int mediaSourceDirectoryEntityId, CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<string, int>> GetImageIdsByPathsAsync(IReadOnlyCollection<string> fullPaths, CancellationToken cancellationToken = default);

    Task MarkImageMissingAsync(int imageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// This handler returns image entities, while the other result handlers return a count.
    /// </summary>
    Task<List<ImageEntity>> HandleFileDiscoveredResultAsync(List<FileDiscoveredResult> fileDiscoveredResults, CancellationToken cancellationToken);

    Task<int> HandleThumbnailCreationResultAsync(List<ThumbnailCreationResult> thumbnailCreationResults, CancellationToken cancellationToken);

    Task<int> HandleMetaDataResultAsync(List<MetaDataResult> metaDataResults, CancellationToken cancellationToken);

    Task<int> HandleFacialRecognitionResultAsync(List<FacialRecognitionResult> facialRecognitionResults, CancellationToken cancellationToken);

    Task<int> HandleFaceIdentityResolutionResultAsync(List<FaceIdentityResolutionResult> faceIdentityResolutionResults, CancellationToken cancellationToken);

    Task<List<MediaSourceDirectoryEntity>> GetMediaSourceDirectoriesAsync(CancellationToken cancellationToken);

    Task SyncImageProcessingServicesAsync(List<IPhotoProcessingService> services, CancellationToken cancellationToken);

    Task<List<FolderServiceStatistics>> GetFolderStatisticsAsync(CancellationToken cancellationToken = default);

    Task<Dictionary<string, int>> GetProcessingServiceTotalsAsync(CancellationToken cancellationToken = default);
}
