using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melraren.Seeder;

/**
 * One stage: a round robin list, a qualifier feeding a finals ladder, or a
 * whole mains-bracket day. Which it is, and how it is to run, sits in the
 * setup.
 */
public class StageRecord
{
    /// <summary>
    /// Assigned by StageStore.Add as one more than the highest id on file, so deleting the highest
    /// stage lets its id be reused.
    /// </summary>
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("format")]
    public string Format { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    /// <summary>
    /// Starts as an empty setup, so a record read without a "setup" key still has the StageSetup
    /// defaults.
    /// </summary>
    [JsonProperty("setup")]
    public StageSetup Setup { get; set; } = new StageSetup();

    /**
     * Who is in it.
     */
    [JsonProperty("pilots")]
    public List<string> Pilots { get; set; } = new List<string>();

    [JsonProperty("pilotNames")]
    public Dictionary<string, string> PilotNames { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Reads as Guid.Empty when the file has no "tracksideStage" key.
    /// </summary>
    [JsonProperty("tracksideStage")]
    public Guid TracksideStageId { get; set; }

    [JsonProperty("autoSend")]
    public bool AutoSend { get; set; }

    [JsonProperty("links")]
    public Dictionary<string, Guid> Links { get; set; } = new Dictionary<string, Guid>();

    [JsonProperty("roundLinks")]
    public Dictionary<string, Guid> RoundLinks { get; set; } = new Dictionary<string, Guid>();

    [JsonProperty("locked")]
    public List<string> Locked { get; set; } = new List<string>();

    /**
     * Which transmitter each seat is on.
     */
    [JsonProperty("seatChannels")]
    public List<string> SeatChannels { get; set; } = new List<string>();

    /// <summary>
    /// The initializer stays when the key is absent, so records saved before this field existed
    /// read as true.
    /// </summary>
    [JsonProperty("autoResults")]
    public bool AutoResults { get; set; } = true;

    /// <summary>
    /// Created and Updated are both stamped by StageStore; values set by callers are overwritten on
    /// Add and Save.
    /// </summary>
    [JsonProperty("created")]
    public DateTime Created { get; set; }

    [JsonProperty("updated")]
    public DateTime Updated { get; set; }
}
