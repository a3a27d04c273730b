/*
 * Looks up an image that is marked missing and whose size, dimensions, creation time and file name
 * all match the given values, so that a file found again can be tied back to its earlier record.
 */
namespace SyreTo.Core.DataBase
{
    using SyreTo.Core.Interfaces;
    using SyreTo.Core.Models;
    using Microsoft.EntityFrameworkCore;

    public partial class DatabaseService : IAsyncDisposable, IDisposable, IImageRepository
    {
        public async Task<ImageEntity?> FindMissingByFingerprintAsync(
            long fileSizeBytes,
            int width,
            int height,
            DateTime dateImageCreated,
            string fileName,
            CancellationToken cancellationToken = default)
        {
            using var db = this._dbContextFactory.CreateDbContext();

            // Every field must match exactly. With no ordering, which row comes back when several
            // match is not fixed, and null is returned when none match. The entity is untracked
            // and its context is already disposed, so any change must be saved through another
            // context.
            var existing = await db.ImageEntities
                .AsNoTracking()
                .Where(e =>
                    e.AvailabilityState == ImageAvailabilityState.Missing &&
                    e.FileSizeBytes == fileSizeBytes &&
                    e.Width == width &&
                    e.Height == height &&
                    e.DateImageCreated == dateImageCreated &&
                    e.FileName == fileName)
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

            return existing;
        }
    }
}
