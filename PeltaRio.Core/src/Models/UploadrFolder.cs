/*
 * A plain data holder for one folder record, linked to its top level folder and its drive, with a
 * file count and scan date.
 */
using System;

namespace PeltaRio.Core.Models
{
	/// <summary>
	/// Database object, see DDL for more info
	/// </summary>
	public class UploadrFolder
	{
		public long FolderId { get; set; }
		public long TopLevelFolderId { get; set; }
		/// <summary>
		/// Nullable, so a folder can be stored with no parent folder id.
		/// </summary>
		public long? ParentFolderId { get; set; }
		public string DranorelPhotosetId { get; set; }
		public string DriveSerialNumber { get; set; }
		public string FullPath { get; set; }
		public string Name { get; set; }
		public string Status { get; set; }
		public string FileNameHash { get; set; }
		public long FileSizeHash { get; set; }
		public int FileCount { get; set; }
		public DateTime? LastScanDate { get; set; }
	}
}
