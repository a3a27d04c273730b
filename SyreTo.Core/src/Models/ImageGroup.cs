using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SyreTo.Core.Models;

/// <summary>
/// Represents a group of images (typically from a single event/date).
/// </summary>
public sealed class ImageGroup : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	private void OnPropertyChanged ( [CallerMemberName] string? name = null )
	{
		PropertyChanged?.Invoke ( this, new PropertyChangedEventArgs ( name ) );
	}

	/// <summary>
	/// Unique key identifying this group (date, event ID, tag, etc).
	/// </summary>
	public string Key { get; set; } = string.Empty;

	/// <summary>
	/// Display label for UI (e.g. "January 15, 2024", "Birthday Party", "Canon EOS R5").
	/// </summary>
	public string DisplayName { get; set; } = string.Empty;

	/// <summary>
	/// Count of images in this group.
	/// </summary>
	public int ImageCount { get; set; }

	/// <summary>
	/// Count of thumbnailable images in this group.
	/// </summary>
	public int ThumbnailCount { get; set; }

	/// <summary>
	/// The images currently shown in this group.
	/// </summary>
	public BulkObservableCollection<ImageModel> Images { get; set; } = new BulkObservableCollection<ImageModel> ( );

	/// <summary>
	/// The grouping mode that produced this group.
	/// </summary>
	public GroupingMode GroupBy { get; set; }

	/// <summary>
	/// Optional metadata about this group (e.g. full DateGroupMetadata instance).
	/// </summary>
	public object? Metadata { get; set; }

	/// <summary>
	/// Gets or sets the file path to the thumbnail image representing this group.
	/// </summary>
	public string? ThumbnailPath { get; set; }

	/// <summary>
	/// Groups start expanded. The setter is private, so only ToggleExpanded changes the state and
	/// keeps Images and _hiddenImages in step.
	/// </summary>
	private bool _isExpanded = true;

	public bool IsExpanded
	{
		get => _isExpanded;
		private set
		{
			_isExpanded = value;
			OnPropertyChanged ( nameof ( IsExpanded ) );
			// CollapseGlyph is derived from IsExpanded, so its change must be raised as well.
			OnPropertyChanged ( nameof ( CollapseGlyph ) );
		}
	}

	public string CollapseGlyph =>
		IsExpanded
			? "\xE70E"   // Chevron up
			: "\xE70D";  // Chevron down

	/// <summary>
	/// Backing store for hidden images (preserves full date range while collapsed).
	/// Not observed - purely internal bookkeeping.
	/// </summary>
	private readonly List<ImageModel> _hiddenImages = [ ];

	/// <summary>
	/// Images are copied to the backing list before Clear, or they would be lost. Items added to
	/// Images while collapsed stay ahead of the restored ones on expand. ImageCount is left
	/// unchanged, so headers keep the full count.
	/// </summary>
	public void ToggleExpanded ( )
	{
		if ( IsExpanded ) {
			// Collapse: move all to backing store
			_hiddenImages.AddRange ( Images );
			Images.Clear ( );
		} else {
			// Expand: restore from backing store
			Images.AddRange ( _hiddenImages );
			_hiddenImages.Clear ( );
		}

		// The flag flips only after the images have moved, so listeners reading IsExpanded see the
		// list already updated.
		IsExpanded = !IsExpanded;
	}

	/// <summary>
	/// Creates an ImageGroup from a DateGroupMetadata instance by copying
	/// relevant display and count properties. Images collection remains empty.
	/// Metadata reference is preserved for drill-down.
	/// </summary>
	public static ImageGroup FromDateGroup ( DateGroupMetadata dateGroup )
	{
		// The key is the sort key, such as "2024-03". Metadata keeps this same instance rather
		// than a copy.
		return new ImageGroup {
			Key = dateGroup.GetSortKey ( ),
			DisplayName = dateGroup.DisplayName,
			ImageCount = dateGroup.ImageCount,
			ThumbnailCount = dateGroup.ThumbnailCount,
			Metadata = dateGroup,
			ThumbnailPath = dateGroup.RepresentativeThumbnailPath
		};
	}
}
