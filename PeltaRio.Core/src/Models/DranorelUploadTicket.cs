using System;

namespace PeltaRio.Core.Models
{
	/// <summary>
	/// Database object, see DDL for more info
	/// </summary>
	public class DranorelUploadTicket
	{
		public long DranorelTicketId { get; set; }
		public long FileId { get; set; }
		public string Status { get; set; }
		public string Ticket { get; set; }
		public DateTime CreateDate { get; set; }
		public DateTime ModDate { get; set; }
		/// <summary>
		/// Null when no attempt count has been stored.
		/// </summary>
		public int? Attempts { get; set; }
	}
}
