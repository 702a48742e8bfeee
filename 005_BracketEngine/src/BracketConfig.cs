/*
 * Holds the settings used to build a bracket. Clone copies each value into a new instance but
 * assigns the same PilotNames list, so a change to that list's contents shows in both the original
 * and the clone.
 */
using System.Collections.Generic;

namespace BracketEngine
{
    public class BracketConfig
    {
        public int PilotCount { get; set; }
        public List<string> PilotNames { get; set; }
        public string EliminationType { get; set; }
        public int PilotsPerRace { get; set; }
        public int PilotsToAdvance { get; set; }
        public string FinalsFormat { get; set; }
        public int AceWinsRequired { get; set; }

        public BracketConfig Clone()
        {
            return new BracketConfig
            {
                PilotCount = PilotCount,
                PilotNames = PilotNames,
                EliminationType = EliminationType,
                PilotsPerRace = PilotsPerRace,
                PilotsToAdvance = PilotsToAdvance,
                FinalsFormat = FinalsFormat,
                AceWinsRequired = AceWinsRequired,
            };
        }
    }
}
