/*
 * Abstract base for ingestion services: subclasses must supply per-file processing and a
 * channel-driven work loop, and inherit shared settings, manager access and a per-service data
 * folder helper. LiveGallerySettings must be assigned before GetServiceDataDirectory runs, because
 * that method reads its root path.
 */
using SyreTo.Core.Configuration;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using System.Linq.Expressions;
using System.Threading.Channels;

namespace SyreTo.Core.Services.Ingestion.Base
{
    /// <summary>
    /// Base class for photo processing services providing settings, manager access
    /// and helpers for the service data directory.
    /// </summary>
    public abstract class ServicesBaseClass : IPhotoProcessingService
    {
#pragma warning disable CS1591

        public abstract IPhotoProcessingResult ProcessPhoto(string filename);

        
        public abstract Task StartWorkAsync(
            ChannelReader<IPhotoProcessingRequest> inboundReader,
            ChannelWriter<IPhotoProcessingResult> outboundWriter,
            CancellationToken cancellationToken);

        // Properties
        public LiveGallerySettings LiveGallerySettings { get; set; }
        public LiveGalleryManager LiveGalleryManager { get; set; }

        public string GetServiceDataDirectory()
        {
            var serviceDataRoot = System.IO.Path.Combine(LiveGallerySettings.Directory_LiveGalleryRoot, "Services");
            // GetType().Name is the runtime subclass name, so each concrete service gets its own
            // folder under the root's Services directory.
            return CreateDirectoryIfNotExists(serviceDataRoot, GetType().Name);
        }

        public string CreateDirectoryIfNotExists(string baseDirectoryPath, string directory)
        {
            var path = System.IO.Path.Combine(baseDirectoryPath, directory);
            if (!System.IO.Directory.Exists(path))
            {
                // CreateDirectory also creates any missing parents, such as the Services level.
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// The base body is empty and assigns no properties.
        /// </summary>
        public virtual void Init(LiveGalleryManager liveGalleryManager, LiveGallerySettings liveGallerySettings, ILiveGalleryLogger logger)
        {
        }
    }
}
#pragma warning restore CS1591
