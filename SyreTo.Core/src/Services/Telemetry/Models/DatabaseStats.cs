using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyreTo.Core.Services.Telemetry.Models
{
    /// <summary>
    /// Aggregate database statistics (media, faces, tags, processing backlog, storage sizes)
    /// exposed as an <see cref="IStatsModel"/> with property change notifications.
    /// </summary>
    public sealed class DatabaseStats : IStatsModel, System.ComponentModel.INotifyPropertyChanged
    {
        // --- Media counts ---
        private int _totalMediaItems;
        private int _totalPhotos;
        private int _totalVideos;

        // --- Face detection counts ---
        private int _totalFaces;
        private int _totalPeople;

        // --- Tag counts ---
        private int _totalTags;

        // -- Storage Utilization --
        private int _totalPhotoPanoramaImages;
        private int _totalPhotoUltraPanoramaImages;
        private int _totalPhotoVerticalPanoramaImages;
        
        // --- Processing status ---
        private int _mediaSourceDirectories;
        private int _itemsPendingThumbnails;
        private int _itemsPendingFaceDetection;
        private int _itemsPendingMetadataExtraction;
        private int _unidentifiedFaces;

        // --- File storage sizes (in bytes) ---
        private long _totalDatabaseSizeBytes;
        private long _totalThumbnailSizeBytes;
        private long _totalCroppedFacesSizeBytes;

        // --- Timestamps ---
        private DateTime _snapshotTimestamp; // don't forget to initialize in constructor!
        private DateTime? _lastFullScan;
        private DateTime? _lastIngestion;

        /// <summary>
        /// Raised for stored and computed properties alike. Setting a property to the value it
        /// already holds raises nothing.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        
        /// <summary>
        /// Stamps the creation time in UTC. After that only UpdateStatistic moves
        /// SnapshotTimestamp, so setting the other properties directly leaves it unchanged.
        /// </summary>
        public DatabaseStats()
        {
            _snapshotTimestamp = DateTime.UtcNow;
        }

        // Media Items Section:
        public int TotalMediaItems { get => _totalMediaItems; set => SetField(ref _totalMediaItems, value); }
        public int TotalPhotos { get => _totalPhotos; set => SetField(ref _totalPhotos, value); }
        public int TotalVideos { get => _totalVideos; set => SetField(ref _totalVideos, value); }

        // Face Detection Items Section:
        public int TotalFaces { get => _totalFaces; set => SetField(ref _totalFaces, value); }
        public int TotalPeople { get => _totalPeople; set => SetField(ref _totalPeople, value); }

        // Tags Section:
        public int TotalTags { get => _totalTags; set => SetField(ref _totalTags, value); }

        // Storage Utilization
        public int TotalPhotoPanoramaImages { get => _totalPhotoPanoramaImages; set => SetField(ref _totalPhotoPanoramaImages, value); }
        public int TotalPhotoUltraPanoramaImages { get => _totalPhotoUltraPanoramaImages; set => SetField(ref _totalPhotoUltraPanoramaImages, value); }
        public int TotalPhotoVerticalPanoramaImages { get => _totalPhotoVerticalPanoramaImages; set => SetField(ref _totalPhotoVerticalPanoramaImages, value); }

        // Status:
        public int MediaSourceDirectories { get => _mediaSourceDirectories; set => SetField(ref _mediaSourceDirectories, value); }
        public int ItemsPendingThumbnails { get => _itemsPendingThumbnails; set => SetField(ref _itemsPendingThumbnails, value); }
        public int ItemsPendingFaceDetection { get => _itemsPendingFaceDetection; set => SetField(ref _itemsPendingFaceDetection, value); }
        public int ItemsPendingMetadataExtraction { get => _itemsPendingMetadataExtraction; set => SetField(ref _itemsPendingMetadataExtraction, value); }
        public int UnidentifiedFaces { get => _unidentifiedFaces; set => SetField(ref _unidentifiedFaces, value); }

        // File storage sizes (in bytes)
        public long TotalDatabaseSizeBytes { get => _totalDatabaseSizeBytes; set => SetField(ref _totalDatabaseSizeBytes, value); }
        public long TotalThumbnailSizeBytes { get => _totalThumbnailSizeBytes; set => SetField(ref _totalThumbnailSizeBytes, value); }
        public long TotalCroppedFacesSizeBytes { get => _totalCroppedFacesSizeBytes; set => SetField(ref _totalCroppedFacesSizeBytes, value); }

        // Timestamps and Metadata
        public DateTime SnapshotTimestamp { get => _snapshotTimestamp; private set => SetField(ref _snapshotTimestamp, value); }
        public DateTime? LastFullScan { get => _lastFullScan; set => SetField(ref _lastFullScan, value); }
        public DateTime? LastIngestion { get => _lastIngestion; set => SetField(ref _lastIngestion, value); }



        /// <summary>
        /// Calculated property for unified mutation handling
        /// Displays the percentage of media files with generated thumbnails
        /// Formula:
        ///   (TotalMediaItems - ItemsPendingThumbnails) / TotalMediaItems × 100
        ///   
        /// Interpretation:
        ///   0% - No thumbnails generated yet, or system is busy
        ///   100% - All media files have thumbnails generated
        ///   50% - Half of the media collection has been processed
        ///   
        /// Examples:
        ///   1000 files, 0 pending → 100% (ready)
        ///   1000 files, 100 pending → 90% (nearly ready)
        ///   1000 files, 500 pending → 50% (half ready)
        ///   1000 files, 1000 pending → 0% (not started)
        ///   
        /// Use Cases:
        ///   - Progress bar: "85% of thumbnails ready"
        ///   - Status: "When can user see all photos?"
        ///   - Performance: "Is system busy processing?"
        /// </summary>
        public double ThumbnailCompletionPercentage
        {
            get
            {
                // A zero or negative total returns 0. Otherwise the double division would give NaN
                // or infinity.
                if (TotalMediaItems <= 0)
                    return 0;
                // The cast makes the division floating-point; without it 900 / 1000 would truncate
                // to 0. Example: 200 items with 50 pending gives 150 / 200 × 100 = 75. The result
                // is not clamped, so more pending than total gives a negative value.
                return (double)(TotalMediaItems - ItemsPendingThumbnails) / TotalMediaItems * 100;
            }
        }

        /// <summary>
        /// Calculated property for unified mutation handling
        /// Displays the percentage of photos where faces have been detected
        /// Formula:
        ///   (TotalPhotos - ItemsPendingFaceDetection) / TotalPhotos × 100
        ///   
        /// Interpretation:
        ///   0% - No photos have face detection recorded yet
        ///   100% - All photos have face detection results
        ///   50% - Half of the photos analyzed
        ///   
        /// The value is not clamped: if the pending count exceeds TotalPhotos
        /// (for example after stale counts), the result is negative.
        /// </summary>
        public double FaceDetectionCompletionPercentage
        {
            get
            {
                // Only photos form the base, so videos never count toward face detection progress.
                // Zero photos gives 0.
                if (TotalPhotos <= 0)
                    return 0;
                // Example: 400 photos with 100 pending gives 300 / 400 × 100 = 75.
                return (double)(TotalPhotos - ItemsPendingFaceDetection) / TotalPhotos * 100;
            }
        }

        /// <summary>
        /// Total storage usage in megabytes across database, thumbnail and cropped face files
        /// Formula:
        ///   (TotalDatabaseSizeBytes + TotalThumbnailSizeBytes + TotalCroppedFacesSizeBytes) / (1024 × 1024)
        ///   = Total Bytes / 1,048,576
        /// </summary>
        public double TotalStorageMB =>
            (TotalDatabaseSizeBytes + TotalThumbnailSizeBytes + TotalCroppedFacesSizeBytes) / (1024.0 * 1024.0);


        /// <summary>
        /// Completes synchronously and reloads nothing. Values change only through the setters and
        /// UpdateStatistic.
        /// </summary>
        public Task RefreshAsync(CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        // ================================================================
        // PropertyChanged Infrastructure
        // ================================================================

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // Handlers run synchronously on the thread that performed the set.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the value is equal, so repeated identical sets do
        /// not churn bindings. The field is written before any event fires, so handlers read the
        /// new value.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            // Dependent notifications follow the direct one and are keyed by the caller's property
            // name.
            NotifyComputedProperties(propertyName);
            return true;
        }

        /// <summary>
        /// Computed properties have no setter, so this map is their only source of change events. A
        /// new derived property, or a new input to an existing one, needs a case here or bound
        /// views go stale.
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
                case nameof(TotalDatabaseSizeBytes):
                case nameof(TotalThumbnailSizeBytes):
                case nameof(TotalCroppedFacesSizeBytes):
                    // Example for TotalStorageMB: 536,870,912 + 268,435,456 + 268,435,456 bytes =
                    // 1,073,741,824 bytes, which is 1024.0.
                    OnPropertyChanged(nameof(TotalStorageMB));
                    break;
            }
        }

        // Applies a delta to the named counter and refreshes the snapshot timestamp.
        public void UpdateStatistic(string statisticName, int delta)
        {
            // === Media properties ===
            if (statisticName == nameof(TotalMediaItems)) TotalMediaItems += delta;
            else if (statisticName == nameof(TotalPhotos)) TotalPhotos += delta;
            else if (statisticName == nameof(TotalVideos)) TotalVideos += delta;

            // === Faces properties ===
            else if (statisticName == nameof(TotalFaces)) TotalFaces += delta;
            else if (statisticName == nameof(TotalPeople)) TotalPeople += delta;

            // === Storage Utilization properties === 
            else if (statisticName == nameof(TotalPhotoPanoramaImages)) TotalPhotoPanoramaImages += delta;
            else if (statisticName == nameof(TotalPhotoUltraPanoramaImages)) TotalPhotoUltraPanoramaImages += delta;
            else if (statisticName == nameof(TotalPhotoVerticalPanoramaImages)) TotalPhotoVerticalPanoramaImages += delta;

            // === Processing properties ===
            else if (statisticName == nameof(ItemsPendingThumbnails)) ItemsPendingThumbnails += delta;
            else if (statisticName == nameof(ItemsPendingFaceDetection)) ItemsPendingFaceDetection += delta;
            else if (statisticName == nameof(ItemsPendingMetadataExtraction)) ItemsPendingMetadataExtraction += delta;
            else if (statisticName == nameof(UnidentifiedFaces)) UnidentifiedFaces += delta;

            // === Metadata ===
            SnapshotTimestamp = DateTime.UtcNow;
        }
    }
}
