/*
 * Holds database counts, byte sizes and timestamps as observable properties, so a bound UI can
 * update each value as it changes. Every setter goes through SetField, which skips unchanged
 * values, stores the new one, and raises PropertyChanged for that property. It then raises the
 * event for any derived percentage or megabyte total that depends on it. UpdateStatistic adjusts
 * one of several integer counts by name and a signed delta, reusing the setters so the same
 * notifications fire.
 */
namespace SyreTo.Core.DataBase
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Complete database statistics for persistence (computed) and instant UI display (cached).
    /// </summary>
    public class DatabaseSnapshot : INotifyPropertyChanged
    {
        // Media counts
        private int _totalMediaItems;
        private int _totalPhotos;
        private int _totalVideos;
        private int _totalFaces;
        private int _totalPeople;
        private int _totalTags;

        // Panorama counts
        private int _totalPhotoPanoramaImages;
        private int _totalPhotoUltraPanoramaImages;
        private int _totalPhotoVerticalPanoramaImages;

        // Directory stats
        private int _mediaSourceDirectories;

        // Processing status
        private int _itemsPendingThumbnails;
        private int _itemsPendingFaceDetection;
        private int _itemsPendingMetadataExtraction;
        private int _unidentifiedFaces;

        // Storage stats
        private long _totalDatabaseSizeBytes;
        private long _totalThumbnailSizeBytes;
        private long _totalCroppedFacesSizeBytes;

        // Timestamps
        private DateTime _snapshotTimestamp;
        private DateTime? _lastFullScan;
        private DateTime? _lastIngestion;

        /// <summary>
        /// Null while nothing is subscribed, which is why OnPropertyChanged invokes it with a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        // ==================== Media counts ====================

        public int TotalMediaItems
        {
            get => _totalMediaItems;
            set => SetField(ref _totalMediaItems, value);
        }

        public int TotalPhotos
        {
            get => _totalPhotos;
            set => SetField(ref _totalPhotos, value);
        }

        public int TotalVideos
        {
            get => _totalVideos;
            set => SetField(ref _totalVideos, value);
        }

        public int TotalFaces
        {
            get => _totalFaces;
            set => SetField(ref _totalFaces, value);
        }

        public int TotalPeople
        {
            get => _totalPeople;
            set => SetField(ref _totalPeople, value);
        }

        public int TotalTags
        {
            get => _totalTags;
            set => SetField(ref _totalTags, value);
        }

        // ==================== Panorama counts ====================

        public int TotalPhotoPanoramaImages
        {
            get => _totalPhotoPanoramaImages;
            set => SetField(ref _totalPhotoPanoramaImages, value);
        }

        public int TotalPhotoUltraPanoramaImages
        {
            get => _totalPhotoUltraPanoramaImages;
            set => SetField(ref _totalPhotoUltraPanoramaImages, value);
        }

        public int TotalPhotoVerticalPanoramaImages
        {
            get => _totalPhotoVerticalPanoramaImages;
            set => SetField(ref _totalPhotoVerticalPanoramaImages, value);
        }

        // ==================== Directory stats ====================

        public int MediaSourceDirectories
        {
            get => _mediaSourceDirectories;
            set => SetField(ref _mediaSourceDirectories, value);
        }

        // ==================== Processing status ====================

        public int ItemsPendingThumbnails
        {
            get => _itemsPendingThumbnails;
            set => SetField(ref _itemsPendingThumbnails, value);
        }

        public int ItemsPendingFaceDetection
        {
            get => _itemsPendingFaceDetection;
            set => SetField(ref _itemsPendingFaceDetection, value);
        }

        public int ItemsPendingMetadataExtraction
        {
            get => _itemsPendingMetadataExtraction;
            set => SetField(ref _itemsPendingMetadataExtraction, value);
        }

        public int UnidentifiedFaces
        {
            get => _unidentifiedFaces;
            set => SetField(ref _unidentifiedFaces, value);
        }

        // ==================== Storage stats ====================

        public long TotalDatabaseSizeBytes
        {
            get => _totalDatabaseSizeBytes;
            set => SetField(ref _totalDatabaseSizeBytes, value);
        }

        public long TotalThumbnailSizeBytes
        {
            get => _totalThumbnailSizeBytes;
            set => SetField(ref _totalThumbnailSizeBytes, value);
        }

        public long TotalCroppedFacesSizeBytes
        {
            get => _totalCroppedFacesSizeBytes;
            set => SetField(ref _totalCroppedFacesSizeBytes, value);
        }

        // ==================== Timestamps ====================

        public DateTime SnapshotTimestamp
        {
            get => _snapshotTimestamp;
            set => SetField(ref _snapshotTimestamp, value);
        }

        /// <summary>
        /// Nullable, unlike SnapshotTimestamp, so it can hold no value; SetField treats null and a
        /// date as unequal, so clearing it raises a change.
        /// </summary>
        public DateTime? LastFullScan
        {
            get => _lastFullScan;
            set => SetField(ref _lastFullScan, value);
        }

        public DateTime? LastIngestion
        {
            get => _lastIngestion;
            set => SetField(ref _lastIngestion, value);
        }

        // ==================== Computed properties ====================

        public double ThumbnailCompletionPercentage =>
            TotalMediaItems > 0 ? (TotalMediaItems - ItemsPendingThumbnails) / (double)TotalMediaItems * 100.0 : 0;

        /// <summary>
        /// Like the thumbnail percentage above, but the base is TotalPhotos rather than
        /// TotalMediaItems. With 40 photos and 10 pending, (40 - 10) / 40.0 * 100 gives 75.0; with
        /// no photos it returns 0 instead of dividing by zero.
        /// </summary>
        public double FaceDetectionCompletionPercentage =>
            TotalPhotos > 0 ? (TotalPhotos - ItemsPendingFaceDetection) / (double)TotalPhotos * 100.0 : 0;

        /// <summary>
        /// Sums the three byte counts as longs before dividing by 1,048,576 (1024 × 1024), so
        /// 3,145,728 bytes in total gives 3.0; the double divisor keeps the fraction.
        /// </summary>
        public double TotalStorageMB =>
            (TotalDatabaseSizeBytes + TotalThumbnailSizeBytes + TotalCroppedFacesSizeBytes) / 1_048_576.0;

        // ==================== INotifyPropertyChanged ====================

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// propertyName is filled by CallerMemberName with the calling setter's name, such as
        /// "TotalPhotos", and NotifyComputedProperties matches that exact string against nameof
        /// values.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            // Returns false with no event when the value is unchanged, so setting the same count
            // twice, or a delta of 0 through UpdateStatistic, notifies nobody.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            // The field is written before any event is raised, so handlers that read the property
            // see the new value.
            field = value;
            OnPropertyChanged(propertyName);
            // Dependent computed properties are announced after their source. For example, a
            // change to ItemsPendingThumbnails raises that name first, then
            // ThumbnailCompletionPercentage.
            NotifyComputedProperties(propertyName);
            return true;
        }

        /// <summary>
        /// Maps each input property to the one computed property built from it; any other name,
        /// null included, matches no case and raises nothing more. A new computed property needs
        /// its inputs listed here, or bound views keep the old value.
        /// </summary>
        private void NotifyComputedProperties(string? changedProperty)
        {
            switch (changedProperty)
            {
                case nameof(TotalMediaItems):
                case nameof(ItemsPendingThumbnails):
                    OnPropertyChanged(nameof(ThumbnailCompletionPercentage));
                    break;

                case nameof(TotalPhotos):
                case nameof(ItemsPendingFaceDetection):
                    OnPropertyChanged(nameof(FaceDetectionCompletionPercentage));
                    break;

                // Any of the three size fields feeds TotalStorageMB.
                case nameof(TotalDatabaseSizeBytes):
                case nameof(TotalThumbnailSizeBytes):
                case nameof(TotalCroppedFacesSizeBytes):
                    OnPropertyChanged(nameof(TotalStorageMB));
                    break;
            }
        }

        /// <summary>
        /// Update a single statistic by a delta
        /// </summary>
        public void UpdateStatistic(string statisticName, int delta)
        {
            // Each case goes through the public setter, so equality checks and computed-property
            // events still apply. Only the nine listed names are handled; others, such as
            // TotalPeople, TotalTags or the long size fields, match no case and leave the snapshot
            // unchanged. Passing -1 for ItemsPendingThumbnails with 5 pending leaves 4 and raises
            // two events.
            switch (statisticName)
            {
                case nameof(TotalMediaItems):
                    TotalMediaItems += delta;
                    break;
                case nameof(TotalPhotos):
                    TotalPhotos += delta;
                    break;
                case nameof(TotalVideos):
                    TotalVideos += delta;
                    break;
                case nameof(TotalFaces):
                    TotalFaces += delta;
                    break;
                case nameof(TotalPhotoPanoramaImages):
                    TotalPhotoPanoramaImages += delta;
                    break;
                case nameof(TotalPhotoUltraPanoramaImages):
                    TotalPhotoUltraPanoramaImages += delta;
                    break;
                case nameof(TotalPhotoVerticalPanoramaImages):
                    TotalPhotoVerticalPanoramaImages += delta;
                    break;
                case nameof(ItemsPendingThumbnails):
                    ItemsPendingThumbnails += delta;
                    break;
                case nameof(ItemsPendingFaceDetection):
                    ItemsPendingFaceDetection += delta;
                    break;
            }
        }
    }
}
