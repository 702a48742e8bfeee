/*
 * Holds the settings for one Qual bracket, filled per main by Mains.PerMainCfg. SeatsResolved
 * never reports fewer seats than names, so 0 seats means one seat per pilot. Clone shares the same
 * PilotNames list instance rather than copying it.
 */
namespace BracketEngine
{
	public class QualConfig
	{
		public int PilotCount { get; set; }
		public List<string> PilotNames { get; set; }
		public bool CTA { get; set; }
		public int AceWinsRequired { get; set; }
		public bool PhotoSeed { get; set; }
		public int PilotsPerRace { get; set; }
		public int Advance { get; set; }
		public int Seats { get; set; }
		
		internal int SeatsResolved()
		{
			if (Seats < Go.Len(PilotNames))
			{
				return Go.Len(PilotNames);
			}
			return Seats;
		}
		public QualConfig Clone()
		{
			return new QualConfig
			{
				PilotCount = PilotCount,
				PilotNames = PilotNames,
				CTA = CTA,
				AceWinsRequired = AceWinsRequired,
				PhotoSeed = PhotoSeed,
				PilotsPerRace = PilotsPerRace,
				Advance = Advance,
				Seats = Seats
			};
		}
	}
}
