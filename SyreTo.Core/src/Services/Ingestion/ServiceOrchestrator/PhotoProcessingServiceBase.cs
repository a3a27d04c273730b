using SyreTo.Core.Configuration;
using SyreTo.Core.Interfaces;
using SyreTo.Core.Logging;
using SyreTo.Core.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator
{
	public abstract class PhotoProcessingServiceBase : IPhotoProcessingService
	{
		protected readonly IImageRepository _imageRepository;

		/// <summary>
		/// External cancellation token supplied by the owner
		/// </summary>
		private readonly CancellationToken _externalToken;
		private CancellationTokenSource _processingCts; // Not readonly - allows renewal

		// Thread-safe internal queue management
		protected readonly SemaphoreSlim _queueLock = new(1, 1);
		protected List<ImageEntity> _internalQueue = new();

		protected PhotoProcessingServiceBase(
			IImageRepository imageRepository,
			LiveGallerySettings settings,
			ILiveGalleryLogger logger,
			CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull(imageRepository);
			_imageRepository = imageRepository;
			LiveGallerySettings = settings ?? throw new ArgumentNullException(nameof(settings));
			Logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_externalToken = cancellationToken;
			_processingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		}

		/// <summary>
		/// Override to return true if the service needs ThumbnailItems included in work items.
		/// </summary>
		public virtual bool RequiresThumbnailItems => false;

		// Single method that determines what work to do
		public abstract Task<IEnumerable<IPhotoProcessingResult>> DoWorkAsync(List<ImageEntity> workItems);
		public abstract System.Linq.Expressions.Expression<Func<ImageEntity, bool>> WorkFilterPredicate { get; }
		public abstract IPhotoProcessingResult ProcessPhoto(string filename);
		public CancellationToken CancellationToken => _processingCts.Token;
		public async Task StartWorkAsync()
		{
			RenewProcessingCtsIfCancelled();
			var workItems = await _imageRepository.GetImagesByPredicateAsync(
				WorkFilterPredicate,
				_processingCts.Token,
				includeThumbnailItems: RequiresThumbnailItems).ConfigureAwait(false);
			await DoWorkAsync(workItems);
		}
		public Task StopWorkAsync()
		{
			_processingCts.Cancel();
			return Task.CompletedTask;
		}

		public async Task ExpressProcess(List<int> idsToProcess)
		{
			var filterPredicate = GetExpressFilterPredicate(idsToProcess);
			// Uses the external token rather than the processing token, so a stopped pass does not
			// cancel the lookup of priority items.
			var priorityItems = await _imageRepository.GetImagesByPredicateAsync(
				filterPredicate,
				_externalToken,
				includeThumbnailItems: RequiresThumbnailItems).ConfigureAwait(false);
			// Cancel the running pass first so the priority items are not processed alongside it;
			// the fresh token from the renewal below lets them run.
			await StopWorkAsync();
			RenewProcessingCtsIfCancelled();
			await DoWorkAsync(priorityItems);
			// After the priority items finish, the normal pass restarts and reloads all pending
			// images, so items just processed are excluded only if their new state no longer
			// matches WorkFilterPredicate.
			await StartWorkAsync();
		}

		/// <summary>
		/// Renews the processing CTS if it has been cancelled.
		/// This allows processing to resume after being stopped.
		/// </summary>
		private void RenewProcessingCtsIfCancelled()
		{
			// A cancelled source cannot be reset, so it is disposed and replaced by a new one
			// linked to the external token; if the external token itself is cancelled, the new
			// source starts cancelled.
			if (_processingCts.IsCancellationRequested)
			{
				_processingCts.Dispose();
				_processingCts = CancellationTokenSource.CreateLinkedTokenSource(_externalToken);
			}
		}

		public async Task StartChannelProcessingAsync(
			ChannelReader<IPhotoProcessingRequest> inbound,
			ChannelWriter<IPhotoProcessingResult>? outbound,
			CancellationToken ct,
			bool completeChannelOnFinish = true)
		{
			// Local list for saving results when not forwarding to an outbound channel
			var resultsToSave = outbound is null ? new List<IPhotoProcessingResult>() : null;
			const int saveBatchSize = 10;

			// Diagnostic timing – gated on settings
			var enableDiagnostics = LiveGallerySettings?.EnableProcessingDiagnostics == true;
			var channelStart = enableDiagnostics ? Stopwatch.StartNew() : null;
			int processedCount = 0;
			long lastLoggedMs = 0;
			System.Exception? channelException = null;
			try
			{
				// Wait for items, exiting when the channel is completed
				while (await inbound.WaitToReadAsync(ct))
				{
					while (inbound.TryRead(out var request))
					{
						// Stop draining buffered items once cancelled; the outer WaitToReadAsync
						// then throws OperationCanceledException.
						if (ct.IsCancellationRequested) break;

						var itemTimer = enableDiagnostics ? Stopwatch.StartNew() : null;

						try
						{
							var result = await ProcessWorkItemAsync(request.WorkItem, ct);
							// Capture thread-pool wall time before any await
							try { result.StopProcessingTimer(); } catch { }

							if (outbound is not null)
							{
								await outbound.WriteAsync(result, ct);
							}
							else
							{
								resultsToSave!.Add(result);
								// With no outbound channel, results are saved every 10 items; for
								// 25 items, two saves of 10 run in the loop and the last 5 are
								// saved in the finally block.
								if (resultsToSave.Count >= saveBatchSize)
								{
									await SaveResultsAsync(resultsToSave, ct);
									resultsToSave.Clear();
								}
							}

							if (enableDiagnostics && itemTimer != null)
							{
								itemTimer.Stop();
								processedCount++;
								var elapsed = channelStart!.ElapsedMilliseconds;
								// Logs every 100 items or after more than 30 s since the last log;
								// for example 100 items in 5000 ms gives an average of 50.0
								// ms/item and 20.00 items/sec.
								if (processedCount % 100 == 0 || elapsed - lastLoggedMs > 30000)
								{
									lastLoggedMs = elapsed;
									var avgMs = (double)elapsed / processedCount;
									var throughput = 1000.0 / avgMs;
									LiveGalleryLogger.Instance?.LogInformation(
										$"[{GetType().Name}] Processed {processedCount} items in {elapsed}ms " +
										$"(avg: {avgMs:F1}ms/item, throughput: {throughput:F2} items/sec, last item: {itemTimer.ElapsedMilliseconds}ms)",
										nameof(StartChannelProcessingAsync) );
								}
							}
						}
						catch (Exception ex)
						{
							// A failure in one item is logged and the loop moves on, so one bad
							// image does not stop the channel; cancellation raised while
							// processing an item is also handled here.
							HandleProcessingError(request.WorkItem, ex);
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Graceful shutdown - cancellation requested, exit cleanly.
			}
			catch (System.Exception ex)
			{
				// Kept until after the finally block so pending results are saved and the channel
				// is completed before the task faults.
				channelException = ex; // Rethrown after finally block below
			}
			finally
			{
				if (resultsToSave?.Count > 0)
				{
					try
					{
						// The remaining results are saved with CancellationToken.None so a
						// cancelled run still saves its partial batch of fewer than 10.
						await SaveResultsAsync(resultsToSave, CancellationToken.None);
					}
					catch (System.Exception ex)
					{
						Logger.LogError(ex, $"[{GetType().Name}] Error saving remaining results during shutdown");
					}
				}

				if (outbound is not null && completeChannelOnFinish)
				{
					// Completing the outbound channel tells the next stage that no more results
					// are coming; pass false when several producers share the channel.
					outbound.TryComplete();
				}
			}

			// Rethrow after finally so the task faults with the original exception.
			if (channelException is not null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(channelException).Throw();
		}

		// Saves a batch of results
		protected virtual Task SaveResultsAsync(List<IPhotoProcessingResult> results, CancellationToken cancellationToken)
		{
			// Default: do nothing, services can override to save results in bulk
			return Task.CompletedTask;
		}
		/// <summary>
		/// Reuses the parameter of WorkFilterPredicate so the added Contains call binds to the same
		/// lambda parameter; a new parameter would leave the combined body with an unbound one.
		/// </summary>
		public System.Linq.Expressions.Expression<Func<ImageEntity, bool>> GetExpressFilterPredicate(List<int> idsToProcess)
		{
			var paramExpr = WorkFilterPredicate.Parameters[0];

			// Constant to capture the list (closure) once
			var listConst = System.Linq.Expressions.Expression.Constant(idsToProcess);

			// ImageEntity.Id property expression
			var idProperty = System.Linq.Expressions.Expression.Property(paramExpr, nameof(ImageEntity.Id));

			// list.Contains(entity.Id)
			var containsCall = System.Linq.Expressions.Expression.Call(
				listConst,
				ListIntContainsMethod,
				idProperty);

			// bodyCombined = existingBody && (list.Contains(entity.Id))
			var andExpr = System.Linq.Expressions.Expression.AndAlso(WorkFilterPredicate.Body, containsCall);

			// Lambda<Func<ImageEntity,bool>>(bodyCombined, param)
			return System.Linq.Expressions.Expression.Lambda<Func<ImageEntity, bool>>(andExpr, paramExpr);
		}
		/// <summary>
		/// Resolved once, and fails at type load if the overload is missing, so building a
		/// predicate never repeats the reflection lookup.
		/// </summary>
		private static readonly MethodInfo ListIntContainsMethod =
			typeof(List<int>).GetMethod(nameof(List<int>.Contains), new[] { typeof(int) })
			?? throw new InvalidOperationException("List<int>.Contains(int) not found.");

		/// <summary>
		/// Processes a single work item - to be implemented by derived classes.
		/// </summary>
		protected virtual ValueTask<IPhotoProcessingResult> ProcessWorkItemAsync(ImageEntity workItem, CancellationToken cancellationToken)
		{
			// Derived classes should override this.
			cancellationToken.ThrowIfCancellationRequested();
			return ValueTask.FromResult<IPhotoProcessingResult>(PhotoProcessingResultBase.GetFailInstance());
		}

		/// <summary>
		/// Handles errors that occur during work item processing.
		/// </summary>
		protected virtual void HandleProcessingError(ImageEntity workItem, System.Exception exception)
		{
			// Default: log the error
			// Derived classes can override to dispose result containers or take other actions
			Console.Error.WriteLine($"[{GetType().Name}] Error processing item {workItem?.Id}: {exception}");
		}

		protected ILiveGalleryLogger Logger { get; }
		protected LiveGallerySettings LiveGallerySettings { get; }
	}
}
