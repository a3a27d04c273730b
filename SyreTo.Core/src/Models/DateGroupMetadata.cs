using System;
using System.Globalization;

namespace SyreTo.Core.Models;

/// <summary>
/// Represents a group of images sharing the same year and month.
/// </summary>
public sealed class DateGroupMetadata
{
	/// <summary>
	/// Year (e.g. 2024).
	/// </summary>
	public int Year { get; set; }

	/// <summary>
	/// Month (1-12). Can be null for year-only grouping.
	/// </summary>
	public int? Month { get; set; }

	/// <summary>
	/// Display label for UI (e.g. "January 2024").
	/// </summary>
	public string DisplayName { get; set; } = string.Empty;

	/// <summary>
	/// Total count of images in this group.
	/// </summary>
	public int ImageCount { get; set; }

	/// <summary>
	/// Count of thumbnailable images in this group.
	/// </summary>
	public int ThumbnailCount { get; set; }

	/// <summary>
	/// Representative thumbnail path for header display.
	/// </summary>
	public string? RepresentativeThumbnailPath { get; set; }

	/// <summary>
	/// First image date in this group.
	/// </summary>
	public DateTime? FirstImageDate { get; set; }

	/// <summary>
	/// Last image date in this group.
	/// </summary>
	public DateTime? LastImageDate { get; set; }

	/// <summary>
	/// Creates a DateGroupMetadata instance for a specific month and year.
	/// Uses current culture for month name localization.
	/// </summary>
	public static DateGroupMetadata ForYearMonth ( int year, int month, int imageCount, int thumbnailCount = 0 )
	{
		// Month must be within 1–13 or GetMonthName throws. The name is fixed from the culture in
		// effect when this is called.
		string monthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName ( month );
		return new DateGroupMetadata {
			Year = year,
			Month = month,
			DisplayName = $"{monthName} {year}",
			ImageCount = imageCount,
			ThumbnailCount = thumbnailCount
		};
	}

	/// <summary>
	/// Creates a DateGroupMetadata instance for a year (no month).
	/// </summary>
	public static DateGroupMetadata ForYear ( int year, int imageCount )
	{
		// ThumbnailCount stays 0 for year-only groups.
		return new DateGroupMetadata {
			Year = year,
			Month = null,
			DisplayName = $"{year}",
			ImageCount = imageCount
		};
	}

	/// <summary>
	/// Gets sort key for ordering (year-month or year-only).
	/// </summary>
	public string GetSortKey ( )
	{
		// For example, 2024 and 3 give "2024-03", while year-only 2024 gives "2024-00", which
		// sorts before that year's months. D4 keeps ordinal string order matching numeric order
		// for years up to 9999.
		return $"{Year:D4}-{Month ?? 0:D2}";
	}
}
