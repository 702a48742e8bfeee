/*
 * Request and response shapes for the API's endpoints. Each [Doc] attribute gives a property a
 * description and a Required flag, and sometimes an example value drawn from names listed
 * elsewhere in the API (GET /app, GET /obs, POST /sound/play). The classes hold no logic, only
 * properties for serialisation.
 */
namespace Melraren.Api;

// Request/response shapes for the API.

public class TabRequest
{
  [Doc("Tab name, as listed in GET /app.", Required = true, Example = "Live")]
  public string Tab { get; set; }
}

public class SceneRequest
{
  [Doc("Scene name, as listed in GET /app, or Auto.", Required = true, Example = "Race")]
  public string Scene { get; set; }
}

public class ReplayRequest
{
  /// <summary>
  /// Nullable, so a request that omits the race leaves null here and can be told apart from one
  /// that names a race.
  /// </summary>
  [Doc("The race to replay.", Required = true)]
  public Guid? RaceId { get; set; }
}

public class SoundRequest
{
  [Doc("What to play.", Required = true, Example = "announceRace")]
  public string Sound { get; set; }
  [Doc("Words to speak, for `say`.")]
  public string Text { get; set; }
}

public class SoundListDto
{
  [Doc("Names accepted by POST /sound/play.")]
  public List<string> Sounds { get; set; }
}

public class ObsSceneRequest
{
  [Doc("OBS scene name.", Required = true)]
  public string Scene { get; set; }
}

public class ObsTriggerRequest
{
  [Doc("FPVTrackside OBS trigger, as listed in GET /obs.", Required = true, Example = "PreRaceScene")]
  public string Trigger { get; set; }
}

public class ObsHotkeyRequest
{
  [Doc("OBS hotkey action name.", Required = true)]
  public string Name { get; set; }
}

public class ObsFilterRequest
{
  [Doc("OBS source.", Required = true)]
  public string Source { get; set; }
  [Doc("Filter on that source.", Required = true)]
  public string Filter { get; set; }
  /// <summary>
  /// A plain bool, so a request that leaves it out reads as false and turns the filter off.
  /// </summary>
  [Doc("On or off.")]
  public bool Enabled { get; set; }
}

public class ObsListDto
{
  public List<string> Items { get; set; }
}

public class EventListItemDto
{
  public Guid Id { get; set; }
  public string Name { get; set; }
  public DateTime Start { get; set; }
  [Doc("This is the event open now.")] public bool Open { get; set; }
}

/// <summary>Rows as the exports use them: display strings, in column order.</summary>
public class ExportTableDto
{
  public List<string> Columns { get; set; }
  public List<List<string>> Rows { get; set; }
}
