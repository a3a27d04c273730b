using System;

namespace SyreTo.Core.Models
{
	public sealed class PhotoProcessingRequest : Interfaces.IPhotoProcessingRequest
	{
		/// <summary>
		/// The media item to process.
		/// </summary>
		public ImageEntity WorkItem { get; }

		/// <summary>
		/// Higher value = higher priority (default = Ticks).
		/// </summary>
		public long Priority { get; set; } = DateTime.UtcNow.Ticks;

		/// <summary>
		/// Priority defaults to creation time in ticks. With higher values first, newer requests
		/// come ahead of older ones unless Priority is set.
		/// </summary>
		public PhotoProcessingRequest ( ImageEntity workItem )
		{
			WorkItem = workItem ?? throw new ArgumentNullException ( nameof ( workItem ) );
		}
	}
}
