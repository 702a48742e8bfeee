/*
 * Shared data shapes for race formats: the input configuration, the race and standing rows formats
 * return, and a JSON-mapped mains division.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BracketEngine;

public class MainsDivision
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("mains")] public List<string> Mains { get; set; }
    [JsonProperty("skills")] public List<string> Skills { get; set; }
    /// <summary>
    /// A ClassId of 0 is left out of the JSON.
    /// </summary>
    [JsonProperty("classId", DefaultValueHandling = DefaultValueHandling.Ignore)] public int ClassId { get; set; }

    /// <summary>
    /// Newtonsoft calls this by naming convention, so Skills is omitted from JSON when it is null
    /// or empty.
    /// </summary>
    public bool ShouldSerializeSkills() => Skills != null && Skills.Count > 0;
}

/// <summary>
/// Settings for every format. EliminationFormat reads only pilot count and names, elimination type,
/// pilots per race, pilots to advance, finals format and ace wins required.
/// </summary>
public class FormatConfig
{
    public int PilotCount { get; set; }
    public List<string> PilotNames { get; set; }
    public string EliminationType { get; set; } = "";
    public int PilotsPerRace { get; set; }
    public int PilotsToAdvance { get; set; }
    public string FinalsFormat { get; set; } = "";
    public int AceWinsRequired { get; set; }
    public List<string> Mains { get; set; }
    public int Rounds { get; set; }
    public Dictionary<int, int> PointsTable { get; set; }
    public int DropWorst { get; set; }
    public Dictionary<string, List<string>> MainsRosters { get; set; }
    public List<MainsDivision> MainsDivisions { get; set; }
    public bool QualifierCTA { get; set; }
    public bool QualifierPhotoSeed { get; set; }
    public int PilotsPerMain { get; set; }
    public int BumpUp { get; set; }
    public List<string> CTAMains { get; set; }
    public string Direction { get; set; } = "";
}

/// <summary>
/// Display row for one race. EliminationFormat.Races fills it from the bracket state and copies the
/// pilot lists.
/// </summary>
public class RaceView
{
    public string Id { get; set; } = "";
    public int Round { get; set; }
    public string GroupLabel { get; set; } = "";
    public string Title { get; set; } = "";
    public List<string> Pilots { get; set; }
    public List<string> Winners { get; set; }
    public List<string> Losers { get; set; }
    public bool IsComplete { get; set; }
    public bool FullPlacement { get; set; }
    public bool IsVoid { get; set; }
    public int ExpectedWinners { get; set; }
    public bool CanEdit { get; set; }
    public bool Locked { get; set; }
    public string LockedReason { get; set; } = "";
}

/// <summary>
/// One standings row. EliminationFormat fills rank, pilot and, for chase-the-ace results, a
/// win-count detail.
/// </summary>
public class Standing
{
    public int Rank { get; set; }
    public string Pilot { get; set; } = "";
    public string Detail { get; set; } = "";
    public bool Tied { get; set; }
}
