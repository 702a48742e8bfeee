/*
 * A serializable snapshot of a bracket's races, round counters and optional chase-the-ace and
 * filler data, under camelCase Newtonsoft.Json names. The ShouldSerialize methods drop ChaseTheAce
 * when null and FillerRaces when null or empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BracketEngine
{
    public class BracketState
    {
        [JsonProperty("races")] public List<Race> Races { get; set; }
        [JsonProperty("rounds")] public int Rounds { get; set; }
        [JsonProperty("currentRound")] public int CurrentRound { get; set; }
        // Omitted when null.
        [JsonProperty("chaseTheAce")] public ChaseTheAceState ChaseTheAce { get; set; }

        // Omitted when empty.
        [JsonProperty("fillerRaces", NullValueHandling = NullValueHandling.Ignore)]
        public List<Race> FillerRaces { get; set; }

        public bool ShouldSerializeChaseTheAce() => ChaseTheAce != null;
        public bool ShouldSerializeFillerRaces() => FillerRaces != null && FillerRaces.Count > 0;
    }
}
