using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SyreTo.Core.Models;

namespace SyreTo.Winui3.ViewModels;

public partial class FolderProcessingProgressItem : ObservableObject
{
	[ObservableProperty]
	private string folderPath = string.Empty;

	[ObservableProperty]
	private int totalImagesInFolder;

	/// <summary>
	/// Keyed by service name; the number of keys is the service count used in the percentage.
	/// </summary>
	private Dictionary<string, int> _serviceProcessedCounts = new Dictionary<string, int>();

	public FolderProcessingProgressItem(string folderPath, int totalImages)
	{
		FolderPath = folderPath;
		TotalImagesInFolder = totalImages;
	}

	/// <summary>
	/// Gets the processed counts by service name.
	/// </summary>
	public IReadOnlyDictionary<string, int> ServiceProcessedCounts => _serviceProcessedCounts;

	/// <summary>
	/// These four names must match the ServiceName values reported; an unknown name reads as 0.
	/// </summary>
	public int MetaDataServiceCount => GetServiceCount("MetaDataService");

	public int ThumbnailServiceCount => GetServiceCount("ThumbnailService");

	public int FacialRecognitionServiceCount => GetServiceCount("FacialRecognitionService");

	public int FaceIdentityResolutionServiceCount => GetServiceCount("FaceIdentityResolutionService");

	public int TotalProcessedAcrossServices => _serviceProcessedCounts.Values.Sum();

	/// <summary>
	/// Gets the percentage of COMPLETION for this folder based on TOTAL images and total processed across all services.
	/// </summary>
	public double PercentageComplete => CalculatePercentage(TotalImagesInFolder, TotalProcessedAcrossServices, _serviceProcessedCounts.Count);

	/// <summary>
	/// Reusable percentage calculation:
	/// (totalProcessed / (totalImages * serviceCount)) * 100
	/// </summary>
	public static double CalculatePercentage(int totalImages, int totalProcessed, int serviceCount)
	{
		// A zero or negative total, or no reporting services, gives 0 rather than a division by
		// zero.
		if (totalImages <= 0 || serviceCount <= 0) return 0.0;
		// Example: 50 images and 4 services give 200 expected; 150 processed gives 75.00. The
		// product is int and can overflow on very large totals.
		int expectedTotal = totalImages * serviceCount;
		return expectedTotal > 0 ? ((double)totalProcessed / expectedTotal) * 100.0 : 0.0;
	}

	/// <summary>
	/// Gets a formatted percentage string for UI display.
	/// </summary>
	public string PercentageCompleteDisplay => $"{PercentageComplete:F2}%";

	/// <summary>
	/// Updates the processed count for a specific service.
	/// </summary>
	/// <param name="serviceName">Name of the service.</param>
	/// <param name="processedCount">Number of items processed.</param>
	public void UpdateServiceCount(string serviceName, int processedCount)
	{
		if (string.IsNullOrWhiteSpace(serviceName))
		{
			return;
		}

		bool shouldNotify = false;

		// Only update if value has actually changed
		if (_serviceProcessedCounts.TryGetValue(serviceName, out var existing))
		{
			if (existing != processedCount)
			{
				_serviceProcessedCounts[serviceName] = processedCount;
				shouldNotify = true;
			}
		}
		else
		{
			// A first report counts as a change even when its value is 0, because it adds a
			// service to the divisor.
			_serviceProcessedCounts[serviceName] = processedCount;
			shouldNotify = true;
		}

		if (shouldNotify)
		{
			// Notify dictionary property changed
			OnPropertyChanged(nameof(ServiceProcessedCounts));
			OnPropertyChanged(nameof(TotalProcessedAcrossServices));
			OnPropertyChanged(nameof(PercentageComplete));
			OnPropertyChanged(nameof(PercentageCompleteDisplay));
			// Notify the specific service column that changed
			OnPropertyChanged(nameof(MetaDataServiceCount));
			OnPropertyChanged(nameof(ThumbnailServiceCount));
			OnPropertyChanged(nameof(FacialRecognitionServiceCount));
			OnPropertyChanged(nameof(FaceIdentityResolutionServiceCount));
		}
	}

	/// <summary>
	/// Updates service counts from a list of folder processing progress items.
	/// </summary>
	/// <param name="folderProgress">Progress items for this folder across services.</param>
	public void UpdateFrom(IEnumerable<FolderProcessingProgress> folderProgress)
	{
		if (folderProgress == null)
		{
			return;
		}

		// Rebuilt from scratch, so services missing from this input are dropped from the counts.
		var newServiceCounts = new Dictionary<string, int>();
		bool shouldUpdateTotal = false;

		// Check if anything actually changed before rebuilding
		foreach (var progress in folderProgress)
		{
			// Entries for other folders are ignored; paths are matched with ordinal,
			// case-sensitive equality.
			if (progress.FolderPath == FolderPath)
			{
				// For duplicate service entries, the last one wins.
				newServiceCounts[progress.ServiceName] = progress.ProcessedCount;
				if (progress.TotalImagesInFolder != TotalImagesInFolder)
				{
					// Setting this raises its own change event before the derived properties are
					// raised below.
					TotalImagesInFolder = progress.TotalImagesInFolder;
					shouldUpdateTotal = true;
				}
			}
		}

		// Compare dictionaries before updating
		bool dictionaryChanged = !DictionariesEqual(_serviceProcessedCounts, newServiceCounts);
		
		if (dictionaryChanged)
		{
			// Swapped in whole, so the old dictionary instance stays as it was.
			_serviceProcessedCounts = newServiceCounts;
		}

		// Explicitly notify all calculated properties to refresh
		// But only if something actually changed
		if (dictionaryChanged || shouldUpdateTotal)
		{
			OnPropertyChanged(nameof(PercentageComplete));
			OnPropertyChanged(nameof(PercentageCompleteDisplay));
			
			// Only notify service counts if dictionary changed
			if (dictionaryChanged)
			{
				OnPropertyChanged(nameof(ServiceProcessedCounts));
				OnPropertyChanged(nameof(TotalProcessedAcrossServices));
				// Notify service column values
				OnPropertyChanged(nameof(MetaDataServiceCount));
				OnPropertyChanged(nameof(ThumbnailServiceCount));
				OnPropertyChanged(nameof(FacialRecognitionServiceCount));
				OnPropertyChanged(nameof(FaceIdentityResolutionServiceCount));
			}
		}
	}

	/// <summary>
	/// Compares two dictionaries for value equality.
	/// </summary>
	private static bool DictionariesEqual(Dictionary<string, int> dict1, Dictionary<string, int> dict2)
	{
		// Equal sizes plus every key of dict1 found with the same value proves both hold the same
		// entries.
		if (dict1.Count != dict2.Count)
		{
			return false;
		}

		foreach (var kvp in dict1)
		{
			if (!dict2.TryGetValue(kvp.Key, out var value) || value != kvp.Value)
			{
				return false;
			}
		}

		return true;
	}

	public int GetServiceCount(string serviceName)
	{
		// Blank names always read as 0, matching UpdateServiceCount, which ignores them.
		if (string.IsNullOrWhiteSpace(serviceName))
		{
			return 0;
		}
		return _serviceProcessedCounts.TryGetValue(serviceName, out var count) ? count : 0;
	}
}
