/*
 * Serializable settings and saved state for a progression of mains, plus two plain view rows; the
 * only logic is cloning and one serialization rule. MainsProgressionState pairs the list of
 * MainState entries with the config they came from, and each MainState carries its own
 * BracketState under the JSON names fixed by the attributes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BracketEngine;

public class MainsProgressionConfig
{
    [JsonProperty("PilotCount")] public int PilotCount { get; set; }
    [JsonProperty("PilotNames")] public List<string>? PilotNames { get; set; }
    [JsonProperty("PilotsPerMain")] public int PilotsPerMain { get; set; }
    [JsonProperty("BumpUp")] public int BumpUp { get; set; }
    [JsonProperty("CTA")] public bool CTA { get; set; }
    [JsonProperty("AceWinsRequired")] public int AceWinsRequired { get; set; }
    [JsonProperty("PhotoSeed")] public bool PhotoSeed { get; set; }
    [JsonProperty("CTAMains")] public List<string>? CTAMains { get; set; }
    [JsonProperty("PilotsPerRace")] public int PilotsPerRace { get; set; }
    [JsonProperty("Advance")] public int Advance { get; set; }

    /// <summary>
    /// Shallow copy: PilotNames and CTAMains stay shared with the source, so adding to either list
    /// through the clone also changes the original; assign a new list instead.
    /// </summary>
    public MainsProgressionConfig Clone() => new()
    {
        PilotCount = PilotCount,
        PilotNames = PilotNames,
        PilotsPerMain = PilotsPerMain,
        BumpUp = BumpUp,
        CTA = CTA,
        AceWinsRequired = AceWinsRequired,
        PhotoSeed = PhotoSeed,
        CTAMains = CTAMains,
        PilotsPerRace = PilotsPerRace,
        Advance = Advance,
    };
}

public class MainState
{
    [JsonProperty("roster")] public List<string>? Roster { get; set; }
    [JsonProperty("built")] public bool Built { get; set; }
    [JsonProperty("state")] public BracketState? State { get; set; }
    [JsonProperty("label")] public string Label { get; set; } = "";
    [JsonProperty("seeding", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public string Seeding { get; set; } = "";

    /// <summary>
    /// Newtonsoft calls ShouldSerializeSeeding by naming convention, so a null or empty Seeding
    /// writes no "seeding" key at all.
    /// </summary>
    public bool ShouldSerializeSeeding() => !string.IsNullOrEmpty(Seeding);
}

public class MainsProgressionState
{
    [JsonProperty("mains")] public List<MainState>? Mains { get; set; }
    /// <summary>
    /// The initializer means a state decoded from JSON with no "cfg" key still gets a zero-valued
    /// config rather than null.
    /// </summary>
    [JsonProperty("cfg")] public MainsProgressionConfig Cfg { get; set; } = new();
}

public class RankRow
{
    public string? Pilot { get; set; }
    public string? Main { get; set; }
    public int MainRank { get; set; }
}

public class MainView
{
    public string? Label { get; set; }
    public bool Built { get; set; }
    public bool Complete { get; set; }
    public List<string>? Roster { get; set; }
    public int Residents { get; set; }
    public string? BumpFrom { get; set; }
    public Qual? Qual { get; set; }
}
