using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Linq;

namespace SyreTo.Core.Messages
{
    /// <summary>
    /// Message containing the total image counts from the file system and the database.
    /// </summary>
    /// <param name="fileSystemCount">The number of files discovered in the file system.</param>
    /// <param name="databaseCount">The number of images stored in the database.</param>
    public sealed class TotalImageCountChangedMessage
    {
        /// <summary>
        /// Gets the number of files discovered in the file system.
        /// </summary>
        public int FileSystemCount { get; }
        /// <summary>
        /// Gets the number of images stored in the database.
        /// </summary>
        public int DatabaseCount { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TotalImageCountChangedMessage"/> class.
        /// </summary>
        /// <param name="fileSystemCount">The number of files discovered in the file system.</param>
        /// <param name="databaseCount">The number of images stored in the database.</param>
        public TotalImageCountChangedMessage(int fileSystemCount, int databaseCount)
        {
            // Both counts are stored as given, with no range check or comparison. A gap such as
            // 120 files against 118 rows is carried unchanged. Get-only properties keep the pair
            // fixed once sent.
            FileSystemCount = fileSystemCount;
            DatabaseCount = databaseCount;
        }
    }


}
