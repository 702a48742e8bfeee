/*
 * Response holding the array of T objects that a download returns.
 */
using ExternalData;


namespace FPVWebsite
{
	public class DownloadResponse<T> : Response
	{
		public T[] Objects { get; set; }

		public DownloadResponse() : base()
		{

		}

	}
}
