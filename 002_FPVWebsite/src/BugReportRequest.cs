/*
 * Request with command type "BugReport" that carries info text, a log and a machine name.
 */
namespace FPVWebsite
{
	public class BugReportRequest : FPVTracksideRequest
	{
		public BugReportRequest() : base("BugReport") 
		{
		}

		public string Info { get; set; }
		public string Log { get;  set; }
		public string MachineName { get; set; }

	}

}
