/*
 * A plain data holder for a scanned root folder and its drive, with optional counts and last scan
 * time.
 */
using System;

namespace PeltaRio.Core.Models
{
	/// <summary>
	/// Database object, see DDL for more info
	/// </summary>
	public class TopLevelFolder
	{
		public int TopLevelFolderId { get; set; }
		public string Name { get; set; }
		public string DriveSerialNumber { get; set; }
		public string Path { get; set; }
		public string Status { get; set; }
		public int? TotalFileCount { get; set; }
		public int? TotalChildDirectoryCount { get; set; }
		public DateTime? LastScanCompleted { get; set; }

		/// <summary>
		/// Shows only the path in lists; gives null when Path is unset.
		/// </summary>
		public override string ToString()
		{
			return Path;
		}
	}
}
