/*
 * Adds an event ID to the inherited "<T name>Download" request.
 */
using System;
using RaceLib;


namespace FPVWebsite
{
	public class EventDownloadRequest<T>: DownloadRequest<T>
	{
		public Guid EventID { get; set; }
		public EventDownloadRequest(Guid eventId)
		{
			EventID = eventId;
		}
	}
}
