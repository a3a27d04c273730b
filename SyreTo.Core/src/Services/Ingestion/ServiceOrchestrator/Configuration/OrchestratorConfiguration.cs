using System;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator.Configuration
{
    /// <summary>
    /// Configuration settings for the Service Orchestrator.
    /// </summary>
    public sealed record OrchestratorConfiguration
    {
        /// <summary>
        /// Gets the shared default Orchestrator configuration.
        /// </summary>
        public static OrchestratorConfiguration Default { get; } = new();

        /// <summary>
        /// Minimum batch size for processing images.
        /// </summary>
        public int MinimumBatchProcessingSize { get; init; } = 1000;

        /// <summary>
        /// Minimum batch size for processing images when using the FileSystemWatcher.
        /// </summary>
        public int MinimumBatchProcessingSize_FileSystem { get; init; } = 5000;

        /// <summary>
        /// Default batch size for processing image IDs.
        /// </summary>
        public int BatchProcessingSize { get; init; } = 1000;

        /// <summary>
        /// Gets or sets the database polling interval.
        /// </summary>
        /// <remarks>
        /// This is the default interval for polling the database.
        /// </remarks>
        public TimeSpan DatabasePollerInterval { get; init; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Gets or sets the default inbound channel capacity for each service.
        /// </summary>
        public int InboundChannelCapacity { get; init; } = 1000;

        /// <summary>
        /// Gets or sets the default outbound channel capacity for each service.
        /// </summary>
        public int OutboundChannelCapacity { get; init; } = 1000;

        /// <summary>
        /// Gets or sets the default throughput calculation window.
        /// </summary>
        public TimeSpan ThroughputWindow { get; init; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Gets or sets the degree of parallelism for the MetaDataService.
        /// </summary>
        public int MetaDataWorkerCount { get; init; } = 4;

        /// <summary>
        /// Gets or sets the degree of parallelism for the FacialRecognitionService.
        /// </summary>
        public int FaceDetectionWorkerCount { get; init; } = 2;

        /// <summary>
        /// Validates the configuration settings.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown when configuration values are invalid.</exception>
        public void Validate()
        {
            // Checks stop at the first failure, so each call reports only one invalid setting.
            if (MinimumBatchProcessingSize <= 0)
                throw new ArgumentException("MinimumBatchProcessingSize must be positive", nameof(MinimumBatchProcessingSize));

            if (BatchProcessingSize <= 0)
                throw new ArgumentException("BatchProcessingSize must be positive", nameof(BatchProcessingSize));

            // Equal values pass, so the defaults of 1000 and 1000 are valid.
            if (MinimumBatchProcessingSize > BatchProcessingSize)
                throw new ArgumentException("MinimumBatchProcessingSize cannot exceed BatchProcessingSize");

            if (DatabasePollerInterval <= TimeSpan.Zero)
                throw new ArgumentException("DatabasePollerInterval must be positive", nameof(DatabasePollerInterval));

            if (InboundChannelCapacity <= 0)
                throw new ArgumentException("InboundChannelCapacity must be positive", nameof(InboundChannelCapacity));

            if (OutboundChannelCapacity <= 0)
                throw new ArgumentException("OutboundChannelCapacity must be positive", nameof(OutboundChannelCapacity));

            if (ThroughputWindow <= TimeSpan.Zero)
                throw new ArgumentException("ThroughputWindow must be positive", nameof(ThroughputWindow));
        }

        /// <summary>
        /// Gets the inbound channel capacity for a specific service type.
        /// </summary>
        /// <param name="serviceType">The service type.</param>
        /// <returns>The inbound channel capacity for the service.</returns>
        public int GetInboundCapacityForService(Type serviceType)
        {
            // Matched by substring of the type name, and the first match wins. These fixed
            // capacities override InboundChannelCapacity, which applies only to other services. A
            // null type is not accepted.
            if (serviceType.Name.Contains("FacialRecognitionService")) return 50;
            if (serviceType.Name.Contains("ThumbnailService")) return 200;
            if (serviceType.Name.Contains("MetaDataService")) return 400;

            return InboundChannelCapacity;
        }

        /// <summary>
        /// Gets the outbound channel capacity for a specific service type.
        /// </summary>
        /// <param name="serviceType">The service type.</param>
        /// <returns>The outbound channel capacity for the service.</returns>
        public int GetOutboundCapacityForService(Type serviceType)
        {
            // Same matching as the inbound lookup. MetaDataService gets twice its inbound capacity
            // here, 800 against 400.
            if (serviceType.Name.Contains("FacialRecognitionService")) return 50;
            if (serviceType.Name.Contains("ThumbnailService")) return 200;
            if (serviceType.Name.Contains("MetaDataService")) return 800;

            return OutboundChannelCapacity;
        }

        /// <summary>
        /// Gets the degree of parallelism for a specific service type.
        /// </summary>
        public int GetDegreeOfParallelismForService(Type serviceType)
        {
            // Unlike the other lookups, a null type is accepted here and gets 1.
            if (serviceType?.Name.Contains("MetaDataService") == true)
                return MetaDataWorkerCount;
            if (serviceType?.Name.Contains("FacialRecognitionService") == true)
                return FaceDetectionWorkerCount;
            return 1;
        }

        /// <summary>
        /// Gets the batch processing size for a specific service type.
        /// </summary>
        /// <param name="serviceType">The service type.</param>
        /// <returns>The batch size for the service.</returns>
        public int GetBatchProcessingSizeForService(Type serviceType)
        {
            // These fixed sizes override BatchProcessingSize and are not covered by Validate. They
            // sit below the default MinimumBatchProcessingSize of 1000.
            if (serviceType.Name.Contains("FacialRecognitionService")) return 10;
            if (serviceType.Name.Contains("ThumbnailService")) return 100;
            if (serviceType.Name.Contains("MetaDataService")) return 200;

            return BatchProcessingSize;
        }
    }
}
