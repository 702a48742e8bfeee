using System;

namespace FPVWebsite
{
	/// <summary>
	/// A release of the host program as the website offers it: its version, the file versions it
	/// ships and its installers. A disabled release is no longer to be used.
	/// </summary>
	public class Release
	{
		public Version Version { get; set; }
		public Version[] FileVersions { get; set; }
		public Installers Installers { get; set; }
		public bool Disabled { get; set; }
	}

	/// <summary>
	/// The installer files of a release, by platform.
	/// </summary>
	public class Installers
	{
		public string[] Windows { get; set; }
	}

	/// <summary>
	/// Asks for the releases; the number of pilots registered in the local events goes with it.
	/// </summary>
	public class ReleasesRequest : FPVTracksideRequest
	{
		public int PilotsRegistered { get; set; }

		public ReleasesRequest(int pilotsRegistered) : base("ReleasesDownload")
		{
			PilotsRegistered = pilotsRegistered;
		}
	}
}
