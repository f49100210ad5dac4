/*
 * Reply shape: a stat string plus an uploader holding Ticket entries.
 */
using System.Collections.Generic;

namespace PeltaRio.Core.Models
{
	public class Uploader
	{
		public List<Ticket> ticket { get; set; }
	}

	public class TicketStatus
	{
		public Uploader uploader { get; set; }
		public string stat { get; set; }
	}
}
