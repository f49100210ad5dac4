/*
 * One ticket entry in the TicketStatus list, with completion, failure flag, message and photo id.
 */
namespace PeltaRio.Core.Models
{
	public class Ticket
	{
		public string id { get; set; }
		public int complete { get; set; }
		public bool permanent_failure { get; set; }
		public string message { get; set; }
		public long? photoid { get; set; }
		public string imported { get; set; }
	}
}
