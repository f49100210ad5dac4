using System;

namespace PeltaRio.Core.Models
{
	/// <summary>
	/// Database object, see DDL for more info. IsDirectory and IsDeleted are stored as ints; read
	/// them with IsTrue.
	/// </summary>
	public class ScanQueue
	{
		public long ScanQueueId { get; set; }
		public string Path { get; set; }
		public int IsDirectory { get; set; }
		public int IsDeleted { get; set; }
		public string Status { get; set; }
		public DateTime CreateDate { get; set; }
		public DateTime ModDate { get; set; }
	}
}
