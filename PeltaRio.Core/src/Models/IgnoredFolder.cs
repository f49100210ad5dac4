namespace PeltaRio.Core.Models
{
	/// <summary>
	/// Database object, see DDL for more info
	/// </summary>
	public class IgnoredFolder
	{
		public int IgnoredFolderId { get; set; }
		public string Path { get; set; }
		public string DriveSerialNumber { get; set; }
		public long TopLevelFolderId { get; set; }

		/// <summary>
		/// If this path is in this path, it is ignored
		/// </summary>
		/// <param name="path"></param>
		public bool IsIgnored(string path)
		{
			// Uses the ContainsPath helper, so a path below the ignored path also counts as
			// ignored.
			return path.ContainsPath(Path);
		}
	}
}
