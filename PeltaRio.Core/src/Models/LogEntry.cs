using System;

namespace PeltaRio.Core.Models
{
	/// <summary>
	/// Database Object, see DDL
	/// </summary>
	public class LogEntry
	{
		public int LogEntryId { get; private set; }
		public DateTime DateStamp { get; set; }
		public LogLevel Level { get; set; }
		public string Message { get; set; }
		public string Details { get; set; }

		#region LogLevel Enum
		/// <summary>
		/// Values rise with detail, so a level can be compared numerically, for example Level &lt;=
		/// Verbose.
		/// </summary>
		public enum LogLevel
		{
			/// <summary>
			/// Don't log anything
			/// </summary>
			Quiet = 0,


			/// <summary>
			/// Log only errors
			/// </summary>
			Errors = 1,

			/// <summary>
			/// Log typical stuff
			/// </summary>
			Normal = 2,

			/// <summary>
			/// Log more detail about actions
			/// </summary>
			Verbose = 3,

			/// <summary>
			/// Log some hardcore detail
			/// </summary>
			Diagnostics = 4,

			/// <summary>
			/// Other names the callers use for the levels above.
			/// </summary>
			Error = Errors,
			Info = Normal,
			Information = Normal,
			Debug = Diagnostics,
			DEBUG = Diagnostics,

			/// <summary>
			/// Warnings and usage statistics, logged in their own levels
			/// </summary>
			Warning = 5,
			Statistics = 6
		};
		#endregion
	}
}
