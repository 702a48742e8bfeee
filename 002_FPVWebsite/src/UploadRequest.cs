/*
 * Sends an array of T under command type "<T name>Upload", such as "PilotUpload".
 */
using ExternalData;

namespace FPVWebsite
{
	public class UploadRequest<T> : FPVTracksideRequest
	{

		public T[] Objects { get; private set; }

		/// <summary>
		/// Keeps the caller's array reference, not a copy.
		/// </summary>
		public UploadRequest(T[] data) : base(typeof(T).Name + "Upload")
		{
			Objects = data;
		}

	}

}
