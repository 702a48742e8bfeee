/*
 * Serializable chase-the-ace data: champion, wins and points maps, finalists, completion flag and
 * required wins. Newtonsoft.Json omits Standings and TieBreakNeeded when null through
 * NullValueHandling.Ignore, and the ShouldSerialize methods also omit them when empty, so a
 * missing field stands for either case.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BracketEngine
{
    public class ChaseTheAceState
    {
        [JsonProperty("champion")] public string Champion { get; set; } = "";
        [JsonProperty("wins")] public GoMap<int> Wins { get; set; }
        [JsonProperty("points")] public GoMap<int> Points { get; set; }
        [JsonProperty("finalists")] public List<string> Finalists { get; set; }
        [JsonProperty("isComplete")] public bool IsComplete { get; set; }
        [JsonProperty("standings", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Standings { get; set; }
        [JsonProperty("tieBreakNeeded", NullValueHandling = NullValueHandling.Ignore)]
        public List<List<string>> TieBreakNeeded { get; set; }
        [JsonProperty("requiredWins")] public int RequiredWins { get; set; }

        public bool ShouldSerializeStandings() => Standings != null && Standings.Count > 0;
        public bool ShouldSerializeTieBreakNeeded() => TieBreakNeeded != null && TieBreakNeeded.Count > 0;
    }
}
