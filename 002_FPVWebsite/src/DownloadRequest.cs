/*
 * The command type is built from T's short name, so DownloadRequest<Pilot> sends "PilotDownload".
 */
using RaceLib;


namespace FPVWebsite
{
	public class DownloadRequest<T> : FPVTracksideRequest
	{
			public DownloadRequest() : base(typeof(T).Name + "Download") {}
	}

}
