/*
 * Event record for the website, with a name, start and end times, lap counts, the channels in use
 * and the pilot on each channel.
 */
using System;

namespace FPVWebsite
{
	public class Event
	{
		public Guid ID { get; set; }
		public string Name { get; set; }
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public int Laps { get; set; }
		public int Pblaps { get; set; }
		public Channelc[] Channels { get; set; }
		public PilotChannel[] PilotChannels { get; set; }

		public Event()
		{
		}
	}

	/// <summary>
	/// Wraps a single channel Guid as an object.
	/// </summary>
	public class Channelc
	{
		public Guid Channel { get; set; }

		public Channelc() { }
	}

}
