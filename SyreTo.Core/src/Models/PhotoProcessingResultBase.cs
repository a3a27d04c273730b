/*
 * Records the outcome of processing one work item and times the work with a simple start and stop
 * timer.
 */
using System;

namespace SyreTo.Core.Models
{
	public class PhotoProcessingResultBase : Interfaces.IPhotoProcessingResult
	{
		public int WorkItemId { get; set; }
		public int MediaSourceDirectoryEntityId { get; set; }
		public bool Success { get; set; }
		public bool IsValidImage { get; set; }
		public string Notes { get; set; }
		public Exception Exception { get; set; }

		/// <summary>
		/// The initializer runs after the constructor, so these Notes replace the constructor's,
		/// and the timer has already started.
		/// </summary>
		public static PhotoProcessingResultBase GetFailInstance ( )
		{
			return new PhotoProcessingResultBase {
				WorkItemId = -1,
				MediaSourceDirectoryEntityId = 0,
				Success = false,
				Notes = "Created by PhotoProcessingResultBase.GetFailInstance"
			};
		}

		/// <summary>
		/// After only StartProcessingTimer, endTime is still MinValue, so the reported duration is
		/// negative.
		/// </summary>
		private DateTime startTime = DateTime.MinValue;
		private DateTime endTime = DateTime.MinValue;

		/// <summary>
		/// Starts timing at construction unless StartProcessingTimer is called again later.
		/// </summary>
		public PhotoProcessingResultBase ( ) : base ( )
		{
			StartProcessingTimer ( );
			Notes = "Created by PhotoProcessingResultBase.GetFailInstance - CTOR";
			Success = false;
			MediaSourceDirectoryEntityId = 0;
		}

		public TimeSpan GetProcessingDuration ( )
		{
			return endTime.Subtract ( startTime );
		}

		public void StartProcessingTimer ( )
		{
			startTime = DateTime.Now;
		}

		public void StopProcessingTimer ( )
		{
			endTime = DateTime.Now;
		}

	}
}
