/*
 * Login result carrying a session ID plus the club's name and ID.
 */
using System;
using ExternalData;

namespace FPVWebsite
{
	public class LoginResponse : Response
	{
		public string SessionID { get; set; }
		public string Club { get; set; }
		public Guid ClubID { get; set; }
		public LoginResponse() : base()
		{

		}

	}
}
