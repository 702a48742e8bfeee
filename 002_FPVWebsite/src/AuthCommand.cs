/*
 * Request with command type "Auth" that carries one auth string.
 */
using ExternalData;

namespace FPVWebsite
{
	public class AuthCommand : FPVTracksideRequest
	{

		public string Auth { get; private set; }

		public AuthCommand(string auth) : base("Auth")
		{
			Auth = auth;
		}

	}


}
