using System;

namespace PeltaRio.Core.Models
{
	/// <summary>
	/// Database object, see DDL for more info
	/// </summary>
	public class ExceptionEntry
	{
		/// <summary>
		/// One stored record for an exception that was caught and handled.
		/// </summary>
		public int ExceptionEntryId { get; set; }
		public DateTime DateStamp { get; set; }
		public string Area { get; set; }
		public string Message { get; set; }
		public string StackTrace { get; set; }
		public string Details { get; set; }
	}
}
