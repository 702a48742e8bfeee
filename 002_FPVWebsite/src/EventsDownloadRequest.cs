/*
 * Request with the fixed command type "EventsDownload" and no extra fields.
 */
using ExternalData;
using RaceLib;


namespace FPVWebsite
{
	public class EventsDownloadRequest : FPVTracksideRequest
	{

		public EventsDownloadRequest() : base("EventsDownload")
		{

		}

	}
}
