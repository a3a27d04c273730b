/*
 * Bundles one photo processing service with its inbound request channel, outbound result channel
 * and an image filter kept both as an expression and as a compiled delegate. Every constructor
 * argument is required, while the result task and last-scan time are set later by other code.
 */
using SyreTo.Core.Interfaces;
using SyreTo.Core.Models;
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading.Channels;
using System.Threading.Tasks;



namespace SyreTo.Core.Services.Ingestion.ServiceOrchestrator {
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public sealed class ServiceChannels {
        /// <summary>
        /// Shows the wrapped service's runtime type name, so a debugger list of these objects tells
        /// which service each one holds.
        /// </summary>
        public string DebuggerDisplay
            => Service.GetType().Name ?? "";
        public IPhotoProcessingService Service { get; }

        public Channel<IPhotoProcessingRequest> Inbound { get; }
        public Channel<IPhotoProcessingResult> Outbound { get; }


        /// <summary>
        /// Unlike the other members these are settable, and they stay null and DateTime.MinValue
        /// until assigned.
        /// </summary>
        public Task ResultProcessorTask { get; set; }
        public DateTime DateTime_LastDbScan { get; set; }


        // Expression tree variant
        public Expression<Func<ImageEntity, bool>> Predicate { get; }

        // Compiled delegate cache
        public Func<ImageEntity, bool> CompiledPredicate { get; }


        public ServiceChannels(
            IPhotoProcessingService service,
            Channel<IPhotoProcessingRequest> inbound,
            Channel<IPhotoProcessingResult> outbound,
            Expression<Func<ImageEntity, bool>> predicate
        ) {
            // The null checks come before Compile, so a missing predicate raises
            // ArgumentNullException instead of a NullReferenceException.
            Service = service ?? throw new ArgumentNullException(nameof(service));
            Inbound = inbound ?? throw new ArgumentNullException(nameof(inbound));
            Outbound = outbound ?? throw new ArgumentNullException(nameof(outbound));
            Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));

            // Compiled once here, so repeated in-memory checks reuse one delegate.
            CompiledPredicate = predicate.Compile();
        }
    }
}
