using SyreTo.Core.Configuration;
using SyreTo.Core.Helpers;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using System.Collections.Generic;
using System.Threading;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator
{
	public static class PhotoProcessingService_Provider
	{
		public static List<IPhotoProcessingService> GetAll_IPhotoProcessingService(
			IImageRepository imageRepository,
			LiveGallerySettings settings,
			ILiveGalleryLogger logger,
			CancellationToken cancellationToken)
		{
			// One detector is passed only to MetaDataService. It needs the Windows face-analysis
			// APIs, so other builds pass none and MetaDataService skips that check.
#if WINDOWS
			IExifFaceDetector? exifFaceDetector = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763) ? new WindowsExifFaceDetector(logger) : null;
#else
			IExifFaceDetector? exifFaceDetector = null;
#endif

			// Build a single shared resizer once (prevents 3 separate thread pools / VIPS contexts)
			var imageResizer = new ImageResizer(logger);

			var services = new List<IPhotoProcessingService>
			{
				new ThumbnailService(imageRepository, settings, logger, cancellationToken, imageResizer),
				new MetaDataService(imageRepository, settings, logger, cancellationToken, exifFaceDetector)
			};

			// The face steps are added only when enabled, and after thumbnails and metadata, so
			// the list order is thumbnail, metadata, face recognition, identity resolution.
			if (settings.EnableFacialRecognition)
			{
				services.Add(new FacialRecognitionService(imageRepository, settings, logger, cancellationToken));
				services.Add(new FaceIdentityResolutionService(imageRepository, settings, logger, cancellationToken));
			}

			return services;
		}

		public static List<IPhotoProcessingService> GetAll_IPhotoProcessingService(
			ILiveGalleryManager liveGalleryManager,
			ILiveGalleryLogger logger,
			CancellationToken cancellationToken)
		{
			// Takes the repository and settings from the manager and uses the same list-building
			// code.
			return GetAll_IPhotoProcessingService(
				liveGalleryManager.DatabaseService,
				liveGalleryManager.LiveGallerySettings,
				logger,
				cancellationToken);
		}
	}
}
