/*
 * Links a pilot to a channel Guid and has its own ID.
 */
using System;

namespace FPVWebsite
{
	public class PilotChannel
	{
		public Guid Channel { get; set; }
		public Pilot Pilot { get; set; }
		public Guid ID { get; set; }

		public PilotChannel()
		{
		}
	}

}
