/*
 * Holds the settings for every stage format in one flat object serialized with Newtonsoft.Json.
 * Properties with initializers keep those defaults when a stored setup omits the key. The list and
 * dictionary settings have no initializer, so they stay null when absent and readers must check
 * them.
 */
using System.Collections.Generic;
using BracketEngine;
using Newtonsoft.Json;

namespace Melraren.Seeder;

/**
 * A stage's setup, whatever its format.
 */
public class StageSetup
{
    [JsonProperty("eliminationType")]
    public string EliminationType { get; set; } = "double";

    [JsonProperty("finalsFormat")]
    public string FinalsFormat { get; set; } = "chase-the-ace";

    /// <summary>
    /// These defaults of four per race and two advancing apply only when the stored JSON lacks the
    /// key.
    /// </summary>
    [JsonProperty("pilotsPerRace")]
    public int PilotsPerRace { get; set; } = 4;

    [JsonProperty("pilotsToAdvance")]
    public int PilotsToAdvance { get; set; } = 2;

    [JsonProperty("aceWinsRequired")]
    public int AceWinsRequired { get; set; } = 2;

    /**
     * How the first round is laid out - straight down the order, or snake.
     */
    [JsonProperty("qualifierSeed")]
    public string QualifierSeed { get; set; } = "snake";

    [JsonProperty("qualifierCta")]
    public bool QualifierCta { get; set; }

    /// <summary>
    /// JSON object keys are strings, so on load Newtonsoft parses each key back into an int.
    /// </summary>
    [JsonProperty("pointsTable")]
    public Dictionary<int, int> PointsTable { get; set; }

    [JsonProperty("dropWorst")]
    public int DropWorst { get; set; } = 0;

    /**
     * A mains day of several brackets, each its own list.
     */
    [JsonProperty("divisions")]
    public List<MainsDivision> Divisions { get; set; }

    [JsonProperty("mains")]
    public List<string> Mains { get; set; }

    [JsonProperty("mainsRosters")]
    public Dictionary<string, List<string>> MainsRosters { get; set; }

    [JsonProperty("pilotsPerMain")]
    public int PilotsPerMain { get; set; } = 16;

    [JsonProperty("bumpUp")]
    public int BumpUp { get; set; } = 4;

    [JsonProperty("rounds")]
    public int Rounds { get; set; } = 3;

    [JsonProperty("direction")]
    public string Direction { get; set; } = "descending";

    [JsonProperty("ctaMains")]
    public List<string> CtaMains { get; set; }
}
