using SyreTo.Core.Configuration;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace SyreTo.Core.DataBase;

/// <summary>
/// Projections from image entities to summary DTOs for gallery queries.
/// </summary>
public static class QueryOptimizationHelpers
{
    /// <summary>Projects images to summaries with the full path built from volume, directory and file name.</summary>
    public static IQueryable<ImageSummaryDto> ProjectToSummaryDto(
        this IQueryable<ImageEntity> query,
        string thumbnailDirectory)
    {
        // Path parts are joined with the platform's separator; a null volume name yields a leading
        // separator rather than a null path.
        var separator = Path.DirectorySeparatorChar.ToString();
        return query.Select(e => new ImageSummaryDto(
            e.Id,
            (e.StorageDirectory.StorageVolume.VolumeName ?? string.Empty) + separator + e.StorageDirectory.DirectoryName + separator + e.FileName,
            e.FileName,
            e.PrimaryThumbnail == null || e.PrimaryThumbnail == string.Empty ? null : thumbnailDirectory + separator + e.PrimaryThumbnail,
            0,
            0,
            e.FileSizeBytes,
            e.Width,
            e.Height,
            e.DateImageCreated,
            e.DateFileCreated,
            0,
            e.HasThumbnail,
            e.Latitude,
            e.Longitude
        ));
    }

    /// <summary>Projects images to summaries using the file name in place of the full path.</summary>
    public static IQueryable<ImageSummaryDto> ProjectToSummaryDtoFileNameOnly(
        this IQueryable<ImageEntity> query,
        string thumbnailDirectory)
    {
        // Same shape as the full-path projection, but the path slot carries only the file name,
        // avoiding the joins to directory and volume.
        var separator = Path.DirectorySeparatorChar.ToString();
        return query.Select(e => new ImageSummaryDto(
            e.Id,
            e.FileName,
            e.FileName,
            e.PrimaryThumbnail == null || e.PrimaryThumbnail == string.Empty ? null : thumbnailDirectory + separator + e.PrimaryThumbnail,
            0,
            0,
            e.FileSizeBytes,
            e.Width,
            e.Height,
            e.DateImageCreated,
            e.DateFileCreated,
            0,
            e.HasThumbnail,
            e.Latitude,
            e.Longitude));
    }
}
