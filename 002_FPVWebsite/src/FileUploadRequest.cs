/*
 * Bundles several FileUploads under command type "EventFileUpload", optionally tagged with an
 * event ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace FPVWebsite
{
	public class FileUploadRequest : FPVTracksideRequest
	{
		public Guid EventID { get; set; }
		public FileUpload[] Files { get; set; }

		/// <summary>
		/// Without an event ID, EventID stays Guid.Empty. ToArray copies the sequence once, so
		/// later changes to the source are not seen.
		/// </summary>
		public FileUploadRequest(IEnumerable<FileUpload> files) : base("EventFileUpload")
		{
			Files = files.ToArray();
		}

		public FileUploadRequest(Guid eventID, IEnumerable<FileUpload> files) : base("EventFileUpload")
		{
			EventID = eventID;
			Files = files.ToArray();
		}

	}
}
