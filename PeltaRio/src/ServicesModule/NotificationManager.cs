namespace PeltaRio.ServicesModule
{
	using PeltaRio.Core;
	using PeltaRio.Core.Services;
	using System;

	/// <summary>
	/// Tracks scans through their actions: a scan reports its status as it begins and ends, and what
	/// it found once its action is disposed.
	/// </summary>
	public class NotificationManager : INotificationManager
	{
		public event EventHandler<string> SendNotification;

		public event EventHandler<string> StatusMessageUpdated;

		public INotificationAction Begin(ScanType scanType, int maxFileId)
		{
			StatusMessageUpdated?.Invoke(this, Resources.ToolTop_Status_ScanningLocalHarddrive);
			return new NotificationAction(this, scanType);
		}

		/// <summary>
		/// Nothing is sent for a scan that found no new photo.
		/// </summary>
		public void ActionCompleted(INotificationAction action)
		{
			if (action.FoundCount == 1)
			{
				SendNotification?.Invoke(this, Resources.Notif_NewFileFound);
			}
			else if (action.FoundCount > 1)
			{
				SendNotification?.Invoke(this, string.Format(Resources.Notif_NewFilesFound, action.FoundCount));
			}

			StatusMessageUpdated?.Invoke(this, Resources.Common_Done);
		}

		/// <summary>
		/// Counts what one scan finds; disposing it completes the scan.
		/// </summary>
		private class NotificationAction : INotificationAction
		{
			private readonly NotificationManager _manager;

			public NotificationAction(NotificationManager manager, ScanType scanType)
			{
				_manager = manager;
				ScanType = scanType;
			}

			public ScanType ScanType { get; private set; }

			public int FoundCount { get; set; }

			public void Dispose()
			{
				_manager.ActionCompleted(this);
			}
		}
	}
}
