/*
 * Consumes the results that a photo processing service writes to its outbound channel, groups them
 * into batches and saves each batch through the image repository. CreateResultProcessorTask
 * chooses a typed batch loop from the service's exact runtime type and hands it a selector, a
 * repository handler and an optional post-processing step. Each loop waits for one result, then
 * takes whatever else is already queued up to the configured batch size. It then writes the batch,
 * updates service, telemetry and folder statistics, and signals the database poller and the
 * orchestrator. A loop ends only when the channel is closed and empty or its drain token is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using SyreTo.Core.Services.Ingestion.ServiceOrchestrator.Configuration;
using SyreTo.Core.Services.Telemetry;
using SyreTo.Core.Utils;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator;

/// <summary>
/// Handles result processing from service outbound channels.
/// Manages database handlers, batch processing, and statistics tracking.
/// </summary>
public sealed class ResultHandlerCoordinator
{
	private readonly IImageRepository _imageRepository;
	private readonly ILiveGalleryLogger _logger;
	private readonly ServiceStatisticsTracker _statisticsTracker;
	private readonly OrchestratorConfiguration _configuration;

	/// <summary>
	/// Set after every batch that reaches the database, including batches where zero items were
	/// saved, so the poller re-runs while results keep arriving.
	/// </summary>
	private readonly AsyncAutoResetEvent _databasePollerTrigger;
	/// <summary>
	/// Receives progress updates after each written batch and thumbnail batch-completion
	/// notifications.
	/// </summary>
	private readonly ServiceOrchestrator _orchestrator;
	private readonly FolderStatisticsTracker _folderStatisticsTracker;
	private readonly ITelemetryService _telemetryService;

	public ResultHandlerCoordinator(
		IImageRepository imageRepository,
		ILiveGalleryLogger logger,
		ServiceStatisticsTracker statisticsTracker,
		OrchestratorConfiguration configuration,
		AsyncAutoResetEvent databasePollerTrigger,
		ServiceOrchestrator orchestrator,
		FolderStatisticsTracker folderStatisticsTracker,
		ITelemetryService telemetryService)
	{
		// All eight dependencies are required, and a null one throws ArgumentNullException before
		// any field is assigned.
		ArgumentNullException.ThrowIfNull(imageRepository);
		ArgumentNullException.ThrowIfNull(logger);
		ArgumentNullException.ThrowIfNull(statisticsTracker);
		ArgumentNullException.ThrowIfNull(configuration);
		ArgumentNullException.ThrowIfNull(databasePollerTrigger);
		ArgumentNullException.ThrowIfNull(orchestrator);
		ArgumentNullException.ThrowIfNull(folderStatisticsTracker);
		ArgumentNullException.ThrowIfNull(telemetryService);

		_imageRepository = imageRepository;
		_logger = logger;
		_statisticsTracker = statisticsTracker;
		_configuration = configuration;
		_databasePollerTrigger = databasePollerTrigger;
		_orchestrator = orchestrator;
		_folderStatisticsTracker = folderStatisticsTracker;
		_telemetryService = telemetryService;
	}

	/// <summary>
	/// Creates the appropriate result processor task based on the service type.
	/// </summary>
	public Task CreateResultProcessorTask(
		IPhotoProcessingService service,
		ChannelReader<IPhotoProcessingResult> outboundReader,
		CancellationToken cancellationToken,
		CancellationToken drainToken = default)
	{
		// Types are compared for exact equality, so a subclass of a supported service falls
		// through to the NotSupportedException branch.
		var serviceType = service.GetType();
		var serviceName = serviceType.Name;

		//the database processor task
		//has to keep reading until the outbound queue is empty to avoid a deadlock
		//drainToken should be cancelled once producers finish, to drain outbound channels
		var effectiveDrain = drainToken == default ? cancellationToken : drainToken;  // Always normalize

		// Create the correct typed processor based on service type
		if (serviceType == typeof(MetaDataService))
		{
			// Task.Run is given CancellationToken.None so the loop always starts and is never
			// skipped by an early cancellation. The loop stops only through effectiveDrain, which
			// is drainToken when one is supplied and cancellationToken otherwise.
			return Task.Run(() => ResultsProcessorLoop_Batched<MetaDataResult>(
				effectiveDrain,
				outboundReader,
				service,
				filter: r => r is MetaDataResult,
				batchSelector: results => results.OfType<MetaDataResult>().ToList(),
				dbHandler: _imageRepository.HandleMetaDataResultAsync,
				postProcess: (savedCount, batch) =>
				{
					// Counts metadata results with a valid EXIF thumbnail across the whole
					// selected batch, not only the rows the repository reported as saved.
					var exifCount = batch.Count(r => r.HasValidExifThumbnail);
					_statisticsTracker.UpdateThumbnailExifCounts(exifCount, 0);
				},
				effectiveServiceName: serviceName
			), CancellationToken.None);
		}
		else if (serviceType == typeof(ThumbnailService))
		{
			return Task.Run(() => ResultsProcessorLoop_Batched<ThumbnailCreationResult>(
				effectiveDrain,
				outboundReader,
				service,
				filter: r => r is ThumbnailCreationResult { Success: true },
				batchSelector: results => results.OfType<ThumbnailCreationResult>()
											   .Where(r => r.Success).ToList(),
				dbHandler: _imageRepository.HandleThumbnailCreationResultAsync,
				postProcess: (savedCount, batch) =>
				{
					// Completion is announced only when something was saved, but the IDs come from
					// every successful result in the batch. With 90 successes and savedCount 85,
					// all 90 IDs are still passed on.
					if (savedCount > 0)
					{
						var workItemIds = batch.Select(r => r.WorkItemId).ToList();
						_orchestrator.FireThumbnailBatchCompleted(workItemIds);
					}
					// A result with no ThumbnailModel counts as non-EXIF, and the second argument
					// is the full selected batch size.
					var exifCount = batch.Count(r => r.ThumbnailModel?.IsExif ?? false);
					_statisticsTracker.UpdateThumbnailExifCounts(exifCount, batch.Count);
				},
				effectiveServiceName: serviceName
			),CancellationToken.None);
		}

		else if (serviceType == typeof(FacialRecognitionService))
		{
			// Face results only need the shared statistics and signalling, so this handler and the
			// identity-resolution one below leave postProcess empty.
			return Task.Run(() => ResultsProcessorLoop_Batched<FacialRecognitionResult>(
				effectiveDrain,
				outboundReader,
				service,
				filter: r => r is FacialRecognitionResult,
				batchSelector: results => results.OfType<FacialRecognitionResult>().ToList(),
				dbHandler: _imageRepository.HandleFacialRecognitionResultAsync,
				postProcess: (savedCount, batch) => { }, // No additional processing
				effectiveServiceName: serviceName
			),CancellationToken.None);
		}

		else if (serviceType == typeof(FaceIdentityResolutionService))
		{
			return Task.Run(() => ResultsProcessorLoop_Batched<FaceIdentityResolutionResult>(
				effectiveDrain,
				outboundReader,
				service,
				filter: r => r is FaceIdentityResolutionResult,
				batchSelector: results => results.OfType<FaceIdentityResolutionResult>().ToList(),
				dbHandler: _imageRepository.HandleFaceIdentityResolutionResultAsync,
				postProcess: (savedCount, batch) => { },
				effectiveServiceName: serviceName
			), CancellationToken.None); 
		}
		else
		{
			// Thrown synchronously from this method, so no task is created for an unsupported
			// service.
			throw new NotSupportedException($"Service type {serviceName} is not supported by ResultHandlerCoordinator.");
		}
	}

	/// <summary>
	/// Generic batched results processor that works with any result type.
	/// Drains the channel relentlessly without delays.
	/// </summary>
	private async Task ResultsProcessorLoop_Batched<TBatchResult>(
		CancellationToken drainToken,
		ChannelReader<IPhotoProcessingResult> reader,
		IPhotoProcessingService service,
		Func<IPhotoProcessingResult, bool> filter,
		Func<List<IPhotoProcessingResult>, List<TBatchResult>> batchSelector,
		Func<List<TBatchResult>, CancellationToken, Task<int>> dbHandler,
		Action<int, List<TBatchResult>>? postProcess = null,
		string? effectiveServiceName = null)
		where TBatchResult : class, IPhotoProcessingResult
	{
		// The explicit name wins, then the service's type name, so log lines and statistics keys
		// match the names used by CreateResultProcessorTask.
		var serviceName = effectiveServiceName ?? service?.GetType().Name ?? "Unknown";

		LogResultsProcessorMessage("Starting batched results processor loop.", serviceName);

		// The batch size is looked up by the service's runtime type, with typeof(object) used when
		// no service is given.
		int batchSize = _configuration.GetBatchProcessingSizeForService(service?.GetType() ?? typeof(object));
		int batchNumber = 0;
		var totalStopwatch = Stopwatch.StartNew();

		while (!drainToken.IsCancellationRequested)
		{
			Stopwatch? perfStopwatch = null;
			Stopwatch? stopwatch = null;

			try
			{
				stopwatch = Stopwatch.StartNew();

				_logger.LogInformation($"🔄 [BATCH #{++batchNumber}] {serviceName} - Waiting for results...");

				// STEP 1: Block until first item arrives (O(1) wake-up)
				perfStopwatch = Stopwatch.StartNew();
				// Waits without polling until one result is available. It throws
				// ChannelClosedException once the writer has completed and the channel is empty,
				// or OperationCanceledException on drain cancellation, and both are caught at the
				// bottom of the loop.
				var firstResult = await reader.ReadAsync(drainToken).ConfigureAwait(false);
				var batch = new List<IPhotoProcessingResult>(batchSize);
				// With batchSize 100 and 250 queued results, this read plus the TryRead loop take
				// 100 now, and the remaining 150 are taken over the next two iterations as 100 and
				// 50.
				batch.Add(firstResult);

				// STEP 2: Drain everything else available (O(N) burst)
				while (batch.Count < batchSize && reader.TryRead(out var item))
				{
					batch.Add(item);
				}

				perfStopwatch.Stop();
				_logger.LogDebug($"   📥 Read {batch.Count} results from channel in {perfStopwatch.ElapsedMilliseconds}ms");
				perfStopwatch = null; // Reset for next use

				// Process batch
				int savedCount = 0;

				// STEP 3: Filter & Select (O(N) CPU work - No DB locks held here)
				var sw = Stopwatch.StartNew();
				// The selector narrows the raw batch to the handler's result type. For thumbnails
				// it also drops failed results, so matchingResults can be smaller than batch.
				var matchingResults = batchSelector(batch);
				sw.Stop();
				_logger.LogDebug($"   🔍 Batch selection in {sw.ElapsedMilliseconds}ms - {matchingResults.Count}/{batch.Count} matched filter");

				if (matchingResults.Count > 0)
				{
					// STEP 4: Dedicated Lock Acquisition (Internal to Repository Call)
					perfStopwatch = Stopwatch.StartNew();

					try
					{
						// The returned count, not matchingResults.Count, drives every statistic,
						// telemetry update and throughput figure below.
						savedCount = await dbHandler(matchingResults, drainToken).ConfigureAwait(false);
					}
					catch (OperationCanceledException)
					{
						// Leaves the loop without updating statistics or signalling, so this batch
						// is not counted anywhere.
						_logger.LogInformation($"   🛑 [BATCH #{batchNumber}] {serviceName} - DB write cancelled");
						break; // Exit loop on shutdown
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, $"   ❌ [BATCH #{batchNumber}] {serviceName} - DB write failed; batch of {matchingResults.Count} lost");
						// Skips statistics, post-processing and the poller trigger for the lost
						// batch and goes straight back to waiting for the next one.
						continue; // Move to next batch
					}

					perfStopwatch.Stop();
					_logger.LogInformation($"   💾 Database write completed in {perfStopwatch.ElapsedMilliseconds}ms - {savedCount} items saved");

					// STEP 5: Post-Processing & Reporting (Outside locks)
					var statsStopwatch = Stopwatch.StartNew();

					// General statistics tracking
					_statisticsTracker.UpdateServiceCounts(serviceName, savedCount);

					// Track in telemetry service for real-time UI updates
					_telemetryService.UpdateServiceProcessedCount(serviceName, savedCount);
					// Adds to the session-wide counter shared across services, so every service's
					// saved count lands in the same total.
					_telemetryService.UpdateProcessingStat("TotalImagesProcessedThisSession", savedCount);

					// Track folder statistics for successfully processed images
					_folderStatisticsTracker.RecordProcessedBatch(serviceName, matchingResults);

					statsStopwatch.Stop();
					_logger.LogDebug($"   📊 Statistics updated in {statsStopwatch.ElapsedMilliseconds}ms");

					// Service-specific post-processing
					var postStopwatch = Stopwatch.StartNew();
					// Exceptions from postProcess or the statistics calls above are not caught by
					// the inner handler. Anything other than cancellation or channel closure
					// escapes the loop and faults the returned task.
					postProcess?.Invoke(savedCount, matchingResults);
					postStopwatch.Stop();

					if (postProcess != null)
					{
						_logger.LogDebug($"   ⚙️ Post-processing in {postStopwatch.ElapsedMilliseconds}ms");
					}

					// STEP 6: Re-trigger the database poller and report progress after every batch
					{
						var triggerStopwatch = Stopwatch.StartNew();
						// Runs only for batches that had matching results, so a batch that matched
						// nothing never wakes the poller.
						_databasePollerTrigger.Set();
						_orchestrator.FireProgressUpdate(false);
						triggerStopwatch.Stop();
						_logger.LogDebug($"   🔔 Progress update triggered in {triggerStopwatch.ElapsedMilliseconds}ms");
					}

					stopwatch.Stop();
					// Throughput covers the whole iteration including the wait for the first item.
					// For example, 90 items in 450 ms gives 90 / 0.45 = 200.0 items/sec.
					double throughput = savedCount / (stopwatch.ElapsedMilliseconds / 1000.0);
					_logger.LogInformation($"✅ [BATCH #{batchNumber}] {serviceName} COMPLETE - {savedCount} items in {stopwatch.ElapsedMilliseconds}ms ({throughput:F1} items/sec)");

					perfStopwatch = null; // Reset for next iteration
				}
				else
				{
					stopwatch.Stop();
					// Results that fail selection are discarded here and are not written or
					// counted.
					_logger.LogWarning($"⚠️ [BATCH #{batchNumber}] {serviceName} - No items matched filter ({batch.Count} results, 0 matched) in {stopwatch.ElapsedMilliseconds}ms");
				}

				stopwatch = null; // Reset for next iteration
				batch = null; // Release memory
				matchingResults = null; // Release memory
			}
			catch (ChannelClosedException)
			{
				// The normal end once producers have completed the channel and every queued result
				// has been read.
				_logger.LogInformation($"🛑 [BATCH #{batchNumber}] {serviceName} - Channel closed, exiting loop");
				break;
			}
			catch (OperationCanceledException)
			{
				_logger.LogInformation($"🛑 [BATCH #{batchNumber}] {serviceName} - Drain token cancelled, exiting loop");
				break;
			}
		}

		totalStopwatch.Stop();
		// The average divides total elapsed seconds by batchNumber, so 120 s over 40 iterations
		// logs 3.0s avg/batch. batchNumber also counts the final wait that ended the loop.
		_logger.LogInformation($"🏁 [FINAL] {serviceName} - Processed {batchNumber} batches in {totalStopwatch.Elapsed.TotalMinutes:F1} minutes ({totalStopwatch.Elapsed.TotalSeconds / batchNumber:F1}s avg/batch)");
	}

	private void LogResultsProcessorMessage(string message, string? serviceName = null)
	{
		// A null name becomes an empty prefix, giving "[ResultsProcessor:]".
		serviceName = serviceName ?? string.Empty;
		string logStatement = $"[ResultsProcessor:{serviceName}] {message}";
		_logger.LogInformation(logStatement);
	}
}
