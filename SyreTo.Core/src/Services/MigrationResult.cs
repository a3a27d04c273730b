using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using SyreTo.Core.Logging;


namespace SyreTo.Core.Services
{
    /// <summary>
    /// Result from running a migration.
    /// </summary>
    public sealed class MigrationResult
    {
        /// <summary>
        /// Set by the code that runs the migration; nothing in this type keeps it consistent with
        /// ExitCode or ErrorMessage.
        /// </summary>
        public bool Success { get; set; }
        public int ExitCode { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
        /// <summary>
        /// Null when the run produced no message, so callers must check before showing it.
        /// </summary>
        public string? ErrorMessage { get; set; }
        public Exception? Exception { get; set; }
        
        /// <summary>
        /// True if this failure is a database migration failure.
        /// </summary>
        public bool IsDatabaseMigrationFailure { get; set; }
    }
}
