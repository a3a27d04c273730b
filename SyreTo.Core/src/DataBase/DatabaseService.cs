using SyreTo.Core.Configuration;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace SyreTo.Core.DataBase;

/// <summary>
/// Provides high-level database operations for image entities using a factory-based Entity Framework Core DbContext. Handles file discovery, 
/// image updates, metadata extraction, and query operations with optimized async support. All write operations are serialized through an 
/// AsyncSemaphoreLock to match SQLite's single-writer limitation.
/// </summary>
public partial class DatabaseService : IAsyncDisposable, IDisposable, IImageRepository
{
    private readonly LiveGallerySettings _liveGallerySettings;
    private readonly ILiveGalleryLogger _liveGalleryLogger;
    private readonly SemaphoreSlim WriteSemaphore;
    private int pendingFaceReclusterCandidateCount = 0;

    internal readonly IDbContextFactory<SyreTo_DbContext> _dbContextFactory;
    private List<ImageProcessingService> _imageProcessingServices = [];
    private bool disposed;

    /// <summary>
    /// Initializes a new instance of the DatabaseService class with a factory-based DbContext, configuration settings, and logger.
    /// All write operations (AddImageEntity, UpdateImageEntityValid) will be serialized through the provided or shared write semaphore.
    /// </summary>
    /// <param name="dbContextFactory">The DbContext factory for creating database contexts on demand.</param>
    /// <param name="settings">The gallery application configuration settings.</param>
    /// <param name="logger">The Live Gallery logger instance.</param>
    /// <param name="writeSemaphore">Optional write semaphore to use. If null, uses the shared static semaphore.</param>
    /// <exception cref="ArgumentNullException">Thrown when dbContextFactory, settings, or logger is null.</exception>
    public DatabaseService(IDbContextFactory<SyreTo_DbContext> dbContextFactory, LiveGallerySettings settings, ILiveGalleryLogger logger, SemaphoreSlim? writeSemaphore = null)
    {
        ArgumentNullException.ThrowIfNull(dbContextFactory);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(logger);

        _dbContextFactory = dbContextFactory;
        _liveGallerySettings = settings;
        _liveGalleryLogger = logger;
        // With no semaphore passed, every instance shares one static semaphore, so writes from
        // separate DatabaseService objects are serialized together. A service given its own
        // semaphore is serialized only against other holders of that same semaphore.
        WriteSemaphore = writeSemaphore ?? _sharedWriteSemaphore;
        pendingFaceReclusterCandidateCount = 0;
    }

    /// <summary>
    /// Initializes the database by applying pending migrations or ensuring it is created for in-memory databases.
    /// </summary>
    /// <param name="applyMigrations">If true, applies any pending EF Core migrations. Defaults to true.</param>
    /// <param name="useInMemoryDb">If true, creates an in-memory database without running migrations. Defaults to false.</param>
    /// <param name="cancellationToken">Cancellation token to abort initialization.</param>
    public async Task InitialiseDatabaseAsync(bool applyMigrations = true, bool useInMemoryDb = false, CancellationToken cancellationToken = default)
    {
        // Taking the write lock keeps a migration from running at the same time as an insert or
        // update from another caller.
        await using AsyncSemaphoreLock _ = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken);
        {
            using var context = _dbContextFactory.CreateDbContext();

            // When applyMigrations is true, useInMemoryDb is ignored. When both are false, nothing
            // is done to the database.
            if (applyMigrations)
            {
                // Applying migrations will create the database if it doesn't exist
                await RelationalDatabaseFacadeExtensions.MigrateAsync(context.Database, cancellationToken).ConfigureAwait(false);
            }
            else if (useInMemoryDb)
            {
                // For in-memory databases, just ensure it's created
                await context.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Asynchronously releases all resources used by the DatabaseService instance for safe disposal in async contexts.
    /// Only the factory is disposed; individual DbContext instances are disposed per-operation via using statements.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!disposed)
        {
            // The flag is set before the factory is disposed, so a repeated or interleaved call
            // does nothing. Dispose and DisposeAsync share this flag, so only the first of them to
            // run disposes the factory.
            disposed = true;

            // Dispose factory if it implements IAsyncDisposable
            if (_dbContextFactory is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Releases all resources used by the DatabaseService instance.
    /// Only the factory is disposed; individual DbContext instances are disposed per-operation via using statements.
    /// </summary>
    public void Dispose()
    {
        if (!disposed)
        {
            // This shares the flag with DisposeAsync, so the factory is released at most once
            // whichever method runs first.
            disposed = true;

            // Dispose factory if it implements IDisposable
            if (_dbContextFactory is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// Adds a new image entity to the database context and saves the changes.
    /// All write operations are serialized through AsyncSemaphoreLock to match SQLite's single-writer limitation.
    /// </summary>
    /// <param name="entity">The image entity to add. Cannot be null.</param>
    public async Task AddImageEntity(ImageEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await using AsyncSemaphoreLock _ = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore);
        {
            using var context = _dbContextFactory.CreateDbContext();
            context.ImageEntities.Add(entity);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Updates the validity status of an image entity in the database asynchronously.
    /// All write operations are serialized through AsyncSemaphoreLock to match SQLite's single-writer limitation.
    /// </summary>
    /// <param name="entity">The image entity to update. The IsValidImage property determines the new validity status.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>An ImageModel representing the updated image, or null if the image entity was not found in the database.</returns>
    public async Task<ImageModel?> UpdateImageEntityValid(ImageEntity entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        ImageModel? output = null;

        await using AsyncSemaphoreLock _ = await AsyncSemaphoreLock.WaitAsync(WriteSemaphore, cancellationToken);
        {
            using var context = _dbContextFactory.CreateDbContext();
            // The row is read again in a fresh context by Id. Only IsValidImage is copied from the
            // passed entity, and any other changes on it are not saved.
            var storedEntity = await EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(context.ImageEntities, i => i.Id == entity.Id, cancellationToken)
                .ConfigureAwait(false);
            // An Id with no matching row saves nothing and returns null.
            if (storedEntity is not null)
            {
                storedEntity.IsValidImage = entity.IsValidImage;
                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                // The model is built after the save, so it reflects the stored state.
                output = storedEntity.ToImageModel(_liveGallerySettings);
            }
        }
        return output;
    }

    /// <summary>
    /// Gets the total count of image entities in the database.
    /// </summary>
    /// <returns>The total number of image entities.</returns>
    public async Task<int> GetTotalCount_ImageEntity()
    {
        using var db = _dbContextFactory.CreateDbContext();
        // This counts every image, including invalid ones, unlike the paging methods, which count
        // only valid images.
        return await db.ImageEntities.CountAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Gets paginated images with metadata and thumbnails - suitable for UI pagination.
    /// </summary>
    /// <param name="currentPage">Zero-indexed page number.</param>
    /// <param name="pageSize">Number of items per page.</param>
    /// <param name="searchText">Optional search filter.</param>
    /// <param name="cancellationToken">Cancels the database query.</param>
    /// <returns>Collection with ImageModels and total counts.</returns>
    [Obsolete("Use ISearchService.SearchAsync which returns ImageSummaryCollection. This method will be removed once all callers are migrated.", false)]
    public async Task<ImageModelCollection> GetAllImagesAsync(int currentPage, int pageSize, string? searchText, CancellationToken cancellationToken)
    {
        var output = new ImageModelCollection();
        using var db = _dbContextFactory.CreateDbContext();
        IQueryable<ImageEntity> validImagesQuery = db.ImageEntities
            .AsNoTracking()
            .OrderBy(p => p.Id)
            .AsSplitQuery()
            .Where(p => p.IsValidImage == true)
            .Include(p => p.StorageDirectory)
            .Include(i => i.ThumbnailItems)
            .Include(p => p.MetadataItems);

        // A null, empty or whitespace search returns all valid images. Otherwise a row matches if
        // the directory name, any metadata key or any metadata value contains the text.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            validImagesQuery = validImagesQuery
                .Where(i => i.StorageDirectory.DirectoryName.Contains(searchText) ||
                           i.MetadataItems!.Any(q => q.Key.Contains(searchText)) ||
                           i.MetadataItems!.Any(q => q.Value.Contains(searchText)));
        }

        // The total is counted before paging and before the page arguments are clamped, so it
        // holds every match and callers can work out the number of pages.
        output.TotalImages = await EntityFrameworkQueryableExtensions.CountAsync(validImagesQuery, cancellationToken).ConfigureAwait(false);
        // A negative page falls back to the first page, and a zero or negative size falls back to
        // 50 items.
        if (currentPage < 0)
        {
            currentPage = 0;
        }

        if (pageSize <= 0)
        {
            pageSize = 50;
        }

        // For example, page 2 with size 50 skips 100 rows and returns matches 101 to 150.
        var skipItems = currentPage * pageSize;
        // Id breaks ties between equal creation dates, which gives a fixed total order, so
        // consecutive pages neither overlap nor skip rows. Because the result is projected into
        // ImageModel, EF Core ignores the Include calls here. Thumbnails load through the
        // projection, and ToThumbnailModel runs on the client, which EF Core permits only in the
        // final projection.
        output.ImageModels = await EntityFrameworkQueryableExtensions.ToListAsync(validImagesQuery
            .OrderBy(i => i.DateFileCreated)
            .ThenBy(i => i.Id)
            .Skip(skipItems)
            .Take(pageSize)
            .Select(entity => new ImageModel
            {
                Id = entity.Id,
                FilePath = entity.FullPath,
                DateFileCreated = entity.DateFileCreated,
                Title = entity.FileName,
                Thumbnails = entity.ThumbnailItems.Select(p => p.ToThumbnailModel(_liveGallerySettings)).ToList(),
            }), cancellationToken).ConfigureAwait(false);

        return output;
    }

    /// <summary>
    /// Gets paginated images using offset-based pagination instead of page-based pagination.
    /// This allows more flexible pagination where the offset is calculated from current viewport position.
    /// </summary>
    /// <param name="offset">Zero-indexed offset to start fetching from.</param>
    /// <param name="take">Number of items to fetch from the offset.</param>
    /// <param name="searchText">Optional search filter.</param>
    /// <param name="cancellationToken">Cancels the database query.</param>
    /// <returns>Collection with ImageModels and total counts.</returns>
    [Obsolete("Use ISearchService.SearchAsync which returns ImageSummaryCollection. This method will be removed once all callers are migrated.")]
    public async Task<ImageModelCollection> GetAllImagesByOffsetAsync(int offset, int take, string? searchText, CancellationToken cancellationToken)
    {
        var output = new ImageModelCollection();
        using var db = _dbContextFactory.CreateDbContext();

        IQueryable<ImageEntity> validImagesQuery = db.ImageEntities
            .AsNoTracking()
            .AsSplitQuery()
            .Where(p => p.IsValidImage == true)
            .Include(p => p.StorageDirectory)
            .Include(i => i.ThumbnailItems)
            .Include(p => p.MetadataItems);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            validImagesQuery = validImagesQuery
                .Where(i => i.StorageDirectory.DirectoryName.Contains(searchText) ||
                           i.MetadataItems!.Any(q => q.Key.Contains(searchText)) ||
                           i.MetadataItems!.Any(q => q.Value.Contains(searchText)));
        }

        // The total covers all matches regardless of offset and take.
        output.TotalImages = await EntityFrameworkQueryableExtensions.CountAsync(validImagesQuery, cancellationToken).ConfigureAwait(false);

        // A negative offset starts at the first row, and a zero or negative take falls back to 50
        // items.
        if (offset < 0)
        {
            offset = 0;
        }
        if (take <= 0)
        {
            take = 50;
        }

        // For example, offset 120 with take 40 returns matches 121 to 160. As with paging, Id
        // keeps the order stable when creation dates are equal.
        output.ImageModels = await EntityFrameworkQueryableExtensions.ToListAsync(validImagesQuery
            .OrderBy(i => i.DateFileCreated)
            .ThenBy(i => i.Id)
            .Skip(offset)
            .Take(take)
            .Select(entity => new ImageModel
            {
                Id = entity.Id,
                FilePath = entity.FullPath,
                DateFileCreated = entity.DateFileCreated,
                Title = entity.FileName,
                Thumbnails = entity.ThumbnailItems.Select(p => p.ToThumbnailModel(_liveGallerySettings)).ToList(),
            }), cancellationToken).ConfigureAwait(false);

        return output;
    }

    /// <summary>
    /// Retrieves the first image record whose storage directory name and file name match the given full path.
    /// </summary>
    /// <param name="filePath">Full file path of the image to look up.</param>
    /// <param name="cancellationToken">Cancels the database query.</param>
    /// <returns>ImageEntity if found, null otherwise.</returns>
    public async Task<ImageEntity?> GetImageByPathAsync(string filePath, CancellationToken cancellationToken)
    {
        // Null, empty and whitespace-only paths are rejected before a context is opened.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path must not be empty", nameof(filePath));
        }

        using var db = _dbContextFactory.CreateDbContext();
        var directoryName = Helpers.DriveHelp.GetRelative(Path.GetDirectoryName(filePath) ?? string.Empty);
        var fileName = Path.GetFileName(filePath);

        // The path's directory part, without its root, is compared for exact equality with the
        // storage directory name, and its file part with the file name. With no ordering, which
        // of several matching rows comes back is not fixed. The context is disposed on return, so
        // edits to the returned entity are not saved through it.
        return await db.ImageEntities.Include(i => i.MetadataItems)
                                     .Include(p => p.StorageDirectory)
                                     .FirstOrDefaultAsync(i => i.StorageDirectory.DirectoryName == directoryName && i.FileName == fileName, cancellationToken)
                                     .ConfigureAwait(false);
    }

    /// <summary>
    /// Asynchronously retrieves a list of image entities that match the specified predicate, including associated
    /// storage directory and volume information.
    /// <para>
    /// This method uses <c>AsNoTracking()</c> to prevent EF Core entity tracking, since it is
    /// typically used for read-only validation and retrieval operations.
    /// </para>
    /// </summary>
    /// <param name="predicate">A function to test each image entity for a condition. Cannot be null.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
    /// <param name="maxItems">Maximum number of results to retrieve, ordered by Id. When null, retrieves all matching items. Set explicitly for large datasets to prevent unbounded memory growth.</param>
    /// <param name="includeThumbnailItems">When true, include ThumbnailItems navigation property.</param>
    /// <returns>A list of image entities that satisfy the specified predicate. The list will be empty if no matches are
    /// found.</returns>
    public async Task<List<ImageEntity>> GetImagesByPredicateAsync(System.Linq.Expressions.Expression<Func<ImageEntity,
        bool>> predicate, CancellationToken cancellationToken, int? maxItems = null, bool includeThumbnailItems = false)
    {
        ArgumentNullException.ThrowIfNull(predicate);

        using var dbContext = _dbContextFactory.CreateDbContext();

        // Uses AsNoTracking to prevent entity tracking and eliminate memory growth
        // from accumulated entities when this method is called repeatedly across batches.
        IQueryable<ImageEntity> query = dbContext.ImageEntities
            .AsNoTracking()
            .Where(predicate)
            .Include(i => i.StorageDirectory)
                .ThenInclude(sd => sd.StorageVolume);

        // Include ThumbnailItems if requested
        if (includeThumbnailItems)
        {
            // Thumbnails are loaded only on request, which keeps batch validation passes light.
            query = query.Include(i => i.ThumbnailItems);
        }

        // Apply optional limit for memory-constrained scenarios
        if (maxItems.HasValue)
        {
            // Ordering by Id is applied only when a cap is given, so the cap always keeps the
            // lowest Ids. Without a cap, rows come back in whatever order the database returns
            // them.
            query = query.OrderBy(i => i.Id).Take(maxItems.Value);
        }

        return await query.ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Retrieves a list of image entities that match the specified identifiers, including their associated thumbnails,
    /// storage directory, and storage volume information.
    /// </summary>
    /// <remarks>The returned entities are loaded without tracking, which can improve performance for
    /// read-only scenarios where changes to the entities will not be saved. If no matching entities are found, an empty
    /// list is returned.</remarks>
    /// <param name="ids">A read-only list of image identifiers to retrieve. Cannot be null.</param>
    /// <param name="cancellationToken">A token to monitor for cancellation requests. Optional.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of
    /// ImageEntity objects corresponding to the specified IDs. The list will be empty if no images match the provided
    /// IDs.</returns>
    public async Task<List<ImageEntity>> GetImagesByIdsAsync(IReadOnlyList<int> ids, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ids);

        // An empty list returns at once without opening a context or sending a query.
        if (ids.Count == 0)
        {
            return [];
        }

        using var dbContext = _dbContextFactory.CreateDbContext();

        // Split queries load each collection include in a separate query, so thumbnails and
        // processing results are not multiplied against each other in one joined result. The
        // returned order does not follow the order of ids, and a duplicated id still yields a
        // single entity.
        return await dbContext.ImageEntities
            .AsNoTracking()
            .AsSplitQuery()
            .Where(x => ids.Contains(x.Id))
            .Include(x => x.StorageDirectory)
                .ThenInclude(sd => sd.StorageVolume)
            .Include(x => x.ThumbnailItems)
            .Include(x => x.ImageProcessingServiceResults)
                .ThenInclude(r => r.ImageProcessingService)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
