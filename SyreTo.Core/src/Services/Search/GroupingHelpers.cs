using System;
using System.Collections.Generic;
using System.Linq;

using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using SyreTo.Core.Models;

namespace SyreTo.Core.Services.Search;

/// <summary>
/// Helper methods for creating grouped collections from database query results.
/// Encapsulates the non-database logic for converting ImageGroup results to UI-ready GroupedImageCollection instances.
/// </summary>
public static class GroupingHelpers
{
    /// <summary>
    /// Converts a list of ImageGroup results into GroupedImageCollection instances suitable for UI binding.
    /// Centralizes the logic of wrapping groups with metadata and creating collections.
    /// </summary>
    /// <param name="groups">The grouped results from database query</param>
    /// <param name="mode">The grouping mode applied to the results</param>
    /// <returns>Observable collection of GroupedImageCollection ready for XAML binding</returns>
    public static ObservableCollection<GroupedImageCollection> ToGroupedCollections(
        this List<ImageGroup> groups,
        GroupingMode mode)
    {
        var result = new List<GroupedImageCollection>(groups.Count);

        // Iterates the list's backing span directly, so the list must not be resized while the
        // loop runs.
        foreach (var group in CollectionsMarshal.AsSpan(groups))
        {
            var collection = GroupedImageCollection.FromImageGroup(group, mode);
            result.Add(collection);
        }

        // The ObservableCollection copies the items from the list, so the temporary list is not
        // shared with the UI collection.
        return new ObservableCollection<GroupedImageCollection>(result);
    }

    /// <summary>
    /// Creates a SearchFilter that targets a specific grouped collection,
    /// allowing drilling down into group results (e.g., click a person to see their photos).
    /// </summary>
    /// <param name="group">The group to drill into</param>
    /// <param name="mode">The grouping mode applied to create this group</param>
    /// <returns>A SearchFilter configured to show only images in this group</returns>
    public static SearchFilter CreateFilterForGroup(ImageGroup group, GroupingMode mode)
    {
        switch (mode)
        {
            case GroupingMode.Date:
                return CreateDateFilter(group);

            case GroupingMode.Person:
                return CreatePersonFilter(group);

            case GroupingMode.Folder:
                return CreateFolderFilter(group);

            case GroupingMode.CameraModel:
                return CreateCameraFilter(group);

            // An unrecognized grouping mode yields an empty filter rather than throwing.
            default:
                return new SearchFilter();
        }
    }

    private static SearchFilter CreateDateFilter(ImageGroup group)
    {
        // The unknown-date group is matched by its key rather than by its metadata, so this check
        // has to come before the metadata type test.
        if (group.Key == "date-unknown")
        {
            // Create a filter that matches the special epoch date used for NULL DateTaken
            return new SearchFilter
            {
                DateTaken = new DateRange
                {
                    To = new DateTime(1899, 12, 31)
                }
            };
        }

        // Metadata of the wrong type or null metadata falls back to an empty filter.
        if (group.Metadata is not DateGroupMetadata dateMetadata)
            return new SearchFilter();

        var year = dateMetadata.Year;
        // A group with only a year has a null month, so the range runs from January through
        // December of that year.
        var month = dateMetadata.Month ?? 1;
        var lastMonth = dateMetadata.Month ?? 12;
        var from = new DateTime(year, month, 1);
        // The range ends at the last month's last second, for example 2024-02 gives 2024-02-01 00:00:00
        // through 2024-02-29 23:59:59; fractions of a second after 23:59:59 fall outside it.
        var to = new DateTime(year, lastMonth, DateTime.DaysInMonth(year, lastMonth), 23, 59, 59);

        return new SearchFilter
        {
            DateTaken = new DateRange
            {
                From = from,
                To = to
            }
        };
    }

    private static SearchFilter CreatePersonFilter(ImageGroup group)
    {
        return group.Metadata is PersonGroupMetadata personMetadata
            ? new SearchFilter { PersonIds = new[] { personMetadata.PersonId } }
            : new SearchFilter();
    }

    private static SearchFilter CreateFolderFilter(ImageGroup group)
    {
        // The folder path is applied as a text search, not as an exact folder match.
        return group.Metadata is FolderGroupMetadata folderMetadata
            ? new SearchFilter { TextSearch = folderMetadata.FolderPath }
            : new SearchFilter();
    }

    private static SearchFilter CreateCameraFilter(ImageGroup group)
    {
        return group.Metadata is CameraGroupMetadata cameraMetadata
            ? new SearchFilter { CameraModels = new[] { cameraMetadata.CameraModel } }
            : new SearchFilter();
    }
}
