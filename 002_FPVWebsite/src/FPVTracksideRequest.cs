/*
 * Base for every request. The command type is fixed at construction, next to the key, session ID
 * and URL fields and the running app's version.
 */
using System;
using System.Reflection;
using ExternalData;
using Tools;


namespace FPVWebsite
{
	public class FPVTracksideRequest : IRequest
	{

		public string Key { get; set; }
		public string SessionID { get; set; }
		public string CommandType { get; private set; }
		public string URL { get; set; }
		/// <summary>
		/// Read on each access from the entry assembly, so it reports the host application's
		/// version rather than this library's.
		/// </summary>
		public string Version => Assembly.GetEntryAssembly().GetName().Version.ToString();

		public FPVTracksideRequest(string commandType)
		{
			CommandType = commandType;
			// URL starts as an empty string, not null.
			URL = "";
		}
	}

}
