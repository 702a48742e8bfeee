using System.Collections.Generic;
using Newtonsoft.Json;

namespace BracketEngine
{
    public class Race
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("round")] public int Round { get; set; }
        [JsonProperty("pilots")] public List<string> Pilots { get; set; }
        [JsonProperty("winners")] public List<string> Winners { get; set; }
        [JsonProperty("losers")] public List<string> Losers { get; set; }
        [JsonProperty("isComplete")] public bool IsComplete { get; set; }
        // When FullPlacement is set, Pilots holds the full finishing order.
        [JsonProperty("finalTarget", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int FinalTarget { get; set; }
        /// <summary>
        /// Ignored on serialization when false, so only races that carry a full finishing order
        /// write this flag.
        /// </summary>
        [JsonProperty("fullPlacement", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool FullPlacement { get; set; }
        // Optional per-race markers, left out of the JSON when unset.
        [JsonProperty("isVoid", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsVoid { get; set; }
        /// <summary>
        /// Zero is the default and is left out of the JSON, so a round number of zero cannot be
        /// told apart from unset.
        /// </summary>
        [JsonProperty("fromWinnersRound", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int FromWinnersRound { get; set; }
        // Which sub-bracket this race belongs to (e.g. "chase-the-ace").
        [JsonProperty("bracket")]
        public string Bracket { get; set; } = "";
    }
}
