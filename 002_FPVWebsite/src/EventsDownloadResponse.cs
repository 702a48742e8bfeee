/*
 * Response whose payload is an array of Event records.
 */
using ExternalData;

namespace FPVWebsite
{
	public class EventsDownloadResponse : Response
	{
		public Event[] Events { get; set; }

		public EventsDownloadResponse() : base()
		{

		}

	}
}
