/*
 * Declares the API's routes and the lookups that turn request text into event objects. Register
 * adds each route through the Get and Write helpers and then calls the other Register methods. It
 * then marks a fixed set of routes admin-only and attaches example request bodies. Both of those
 * steps find a route by its verb plus template, so they must run after every route exists. The Ref
 * helpers accept a GUID, an exact name or an `ext:N` external reference, and they throw
 * ApiException so that a bad reference becomes a 400 or 404 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using RaceLib;

namespace Melraren.Api
{
  public partial class RestApi : IDisposable
  {
    // --- the surface --------------------------------------------------------

    private void Register()
    {
      // --- server ---

      Get("", "Info", "Server and event information", typeof(ApiInfoDto), Info,
        "Start here: which event is open, whether this caller may make changes, and where the docs are.");

      // --- event ---

      Get("event", "Event", "Get the open event", typeof(EventDto), r => ToDto(eventManager.Event));
      // The verb and template given here are the key that the admin-only list and Examples look up
      // later. If a route is renamed here, those entries must be renamed to match.
      Write("PATCH", "event", "Event", "Change the event's name or rules", typeof(EventPatchRequest), typeof(EventDto), PatchEvent,
        "Laps, PB laps and race length are refused (409) while the event's rules are locked.");

      Get("channels", "Event", "List the event's channels", typeof(ChannelDto),
        r => eventManager.Channels.Select(ToDto).ToList(), null, true);

      // --- pilots ---

      Get("pilots", "Pilots", "List the event's pilots", typeof(PilotDto), r =>
        eventManager.Event.Pilots.Where(p => !ExternalIdFilter(r).HasValue || p.ExternalID == ExternalIdFilter(r).Value).OrderBy(p => p.Name).Select(ToDto).ToList(),
        "Filter with ?externalId=.", true, "externalId");
      // Unlike the plain pilots list, this includes pilots that are not in the open event, as
      // merged by AllPilots.
      Get("pilots/database", "Pilots", "List every pilot FPVTrackside knows (its pilot database), with whether each is in the event",
        typeof(PilotDto), PilotDatabase, null, true);
      Write("POST", "pilots", "Pilots", "Add a pilot to the event", typeof(PilotCreateRequest), typeof(PilotDto), CreatePilot,
        status: 201);
      // PilotRef is called without createIfMissing, so an unknown ID or name gives 404 rather than
      // creating a pilot.
      Get("pilots/{pilotId}", "Pilots", "Get a pilot", typeof(PilotDto), r => ToDto(PilotRef(r.Param("pilotId"))),
        "pilotId may be the pilot's ID or exact name.");
      Write("PATCH", "pilots/{pilotId}", "Pilots", "Change a pilot", typeof(PilotPatchRequest), typeof(PilotDto), PatchPilot);
      Write("DELETE", "pilots/{pilotId}", "Pilots", "Remove a pilot from the event", null, typeof(OkDto), DeletePilot,
        "The pilot stays in races they have already flown; they are only taken off the event's pilot list.");

      // Only valid races are listed. They are ordered by their round's Order and then by RaceOrder
      // inside the round.
      Get("pilots/{pilotId}/races", "Pilots", "List a pilot's races", typeof(RaceSummaryDto), r =>
        RaceManager.GetRaces(PilotRef(r.Param("pilotId"))).Where(x => x.Valid).OrderBy(x => x.Round.Order).ThenBy(x => x.RaceOrder).Select(ToSummary).ToList(),
        null, true);

      // --- rounds ---

      Get("rounds", "Rounds", "List rounds in running order", typeof(RoundDto), r =>
        Rounds().Where(x => !ExternalIdFilter(r).HasValue || x.ExternalID == ExternalIdFilter(r).Value).Select(ToDto).ToList(),
        "Filter with ?externalId=.", true, "externalId");
      Write("POST", "rounds", "Rounds", "Add an empty round", typeof(RoundCreateRequest), typeof(RoundDto), CreateRound, status: 201);
      // RoundRef searches only the valid rounds returned by Rounds(), so a round that is no longer
      // valid reads as 404.
      Get("rounds/{roundId}", "Rounds", "Get a round", typeof(RoundDto), r => ToDto(RoundRef(r)));
      Write("PATCH", "rounds/{roundId}", "Rounds", "Rename a round", typeof(RoundPatchRequest), typeof(RoundDto), PatchRound);
      Write("DELETE", "rounds/{roundId}", "Rounds", "Delete a round", null, typeof(OkDto), DeleteRound,
        "Races in the round that haven't been run are deleted with it; finished races are kept.");
      // Invalid races are dropped, and the rest keep the order RaceManager returns them in.
      Get("rounds/{roundId}/races", "Rounds", "List a round's races", typeof(RaceSummaryDto), r =>
        RaceManager.GetRaces(RoundRef(r)).Where(x => x.Valid).Select(ToSummary).ToList(), null, true);

      // --- races ---

      Get("races", "Races", "List races in running order", typeof(RaceSummaryDto), ListRaces,
        "Filter with ?state=pending|running|finished, ?round=<round ID>, ?pilot=<pilot ID or name> and ?externalId=.",
        true, "state", "round", "pilot", "externalId");
      Write("POST", "races", "Races", "Create a race", typeof(RaceCreateRequest), typeof(RaceDto), CreateRace, status: 201);
      // Returns 404 when no race is selected instead of serialising a null race.
      Get("races/current", "Races", "Get the race selected in FPVTrackside", typeof(RaceDto), r => ToDto(CurrentRaceOr404()));
      // RaceRef treats an invalid race as missing, so deleted races give 404 here.
      Get("races/{raceId}", "Races", "Get a race with its laps and results", typeof(RaceDto), r => ToDto(RaceRef(r)));
      Write("DELETE", "races/{raceId}", "Races", "Delete a race", null, typeof(OkDto), DeleteRace, "Refused (409) while the race is running.");
      Write("POST", "races/{raceId}/reset", "Races", "Clear a race's laps and results so it can be re-run", null,
        typeof(RaceDto), ResetRace, "Refused (409) while the race is running.");

      Write("PUT", "races/{raceId}/pilots", "Race pilots", "Replace a race's line-up", typeof(RacePilotRequest), typeof(RaceDto),
        SetRacePilots, "The body is an array. Pilots not in the event are added to it. Refused (409) while the race is running.", 200, true);
      Write("POST", "races/{raceId}/pilots", "Race pilots", "Seat a pilot in a race", typeof(RacePilotRequest), typeof(RaceDto), AddRacePilot,
        "Moves the pilot to the given channel if they are already in the race. Refused (409) while the race is running.");
      Write("DELETE", "races/{raceId}/pilots/{pilotId}", "Race pilots", "Take a pilot out of a race", null, typeof(RaceDto), RemoveRacePilot,
        "On a finished race the pilot's laps are invalidated. Refused (409) while the race is running.");

      // PilotFilter returns null when ?pilot is absent, which lists every pilot's laps. A pilot
      // named in the query who can't be found gives 404, not an empty list.
      Get("races/{raceId}/laps", "Laps", "List a race's laps", typeof(LapDto), r => Laps(RaceRef(r), PilotFilter(r)),
        "Filter with ?pilot=<pilot ID or name>.", true, "pilot");
      Write("POST", "races/{raceId}/laps", "Laps", "Add a lap-line crossing", typeof(LapCreateRequest), typeof(PilotLapsDto), AddLap,
        "Works on any race, finished or not; laps, results and lap records are rebuilt. Adding a crossing within 250 ms of an existing valid one does nothing, so retries are safe.",
        201);
      // The pilot filter behaves as it does on the laps route: absent means all pilots, unknown
      // means 404.
      Get("races/{raceId}/detections", "Laps", "List a race's timing crossings (lap lines and split gates)", typeof(DetectionDto),
        r => Detections(RaceRef(r), PilotFilter(r)), "Filter with ?pilot=<pilot ID or name>. Includes invalid crossings.", true, "pilot");
      Write("PATCH", "races/{raceId}/detections/{detectionId}", "Laps", "Count or discount a crossing", typeof(DetectionPatchRequest),
        typeof(PilotLapsDto), PatchDetection,
        "Invalidating a lap-line crossing merges the laps either side of it; validating one splits them again.");
      Write("POST", "races/{raceId}/lap-corrections", "Laps", "Apply a lap-timing correction", typeof(LapCorrectionRequest),
        typeof(LapCorrectionResultDto), LapCorrection,
        "Invalidates false lap lines and adds missed ones in one step. Everything is checked before anything changes. " +
          "Missed lines are placed relative to another crossing of the same pilot, so clock differences between machines don't matter. " +
          "Repeating a correction is harmless.");
      Get("races/{raceId}/results", "Results", "Get a race's results", typeof(ResultDto), r => Results(RaceRef(r)), null, true);

      // --- race control ---

      Get("race-control", "Race control", "What the race director's screen is doing", typeof(RaceControlDto),
        r => RaceControlState());
      Write("PUT", "race-control/current", "Race control", "Select a race", typeof(CurrentRaceRequest), typeof(RaceControlDto), SetCurrentRace,
        "Refused (409) while the selected race is running.");
      // Next and previous share one handler, and the flag picks the direction.
      Write("POST", "race-control/next", "Race control", "Select the next race", null, typeof(RaceControlDto), r => Step(true));
      Write("POST", "race-control/previous", "Race control", "Select the previous race", null, typeof(RaceControlDto), r => Step(false));
      Write("POST", "race-control/start", "Race control", "Start the selected race", typeof(StartRaceRequest), typeof(RaceControlDto), StartRace,
        "Same as pressing Start: runs the start countdown and sounds. `videoCheck: true` goes through the video-check scene first when that is switched on in settings, as the Start button does. " +
          "Needs \"Race control over HTTP\" switched on in FPVTrackside's settings (403 race_control_disabled otherwise).");
      Write("POST", "race-control/stop", "Race control", "End the running race", null, typeof(RaceControlDto), StopRace,
        "Same as pressing Stop: ends the race (or cancels a start countdown) and stops the video recording.");
      Write("POST", "race-control/cancel", "Race control", "Cancel a start countdown", null, typeof(RaceControlDto),
        r => RaceAction(() => RaceManager.CancelRaceStart(false), "no start is counting down"));

      // These groups must be registered before the admin-only loop below, because the loop only
      // sees routes that already exist.
      RegisterStages();
      RegisterSync();
      RegisterApp();
      RegisterAccess();

      // --- admin-only routes ---

      var adminOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      {
        "GET settings",
        "GET settings/{group}",
        "GET obs/config",
        "PUT obs/config",
        "POST app/commands/{name}",
        "POST app/events/{eventId}/open",
        "POST app/event-selector",
        "POST app/restart"
      };

      // Routes whose key isn't in the set keep whatever role they were created with.
      foreach (var route in router.Routes)
      {
        // The key is the verb, one space, then the template. The set ignores case, so "get
        // settings" would match "GET settings".
        if (adminOnly.Contains(route.Method + " " + route.Template)) route.Role = ApiRole.Admin;
      }

      // --- documentation examples ---

      Examples(new Dictionary<string, string>
      {
        ["PATCH event"] = "{ \"name\": \"Club Champs Round 3\", \"laps\": 3 }",
        ["POST pilots"] = "{ \"name\": \"NewPilot\", \"channel\": \"R2\" }",
        ["PATCH pilots/{pilotId}"] = "{ \"aircraft\": \"5 inch\", \"channel\": \"R4\" }",
        ["POST rounds"] = "{ \"eventType\": \"Race\" }",
        ["PATCH rounds/{roundId}"] = "{ \"name\": \"Semi Finals\" }",
        ["POST races"] = "{\n  \"roundId\": \"{{round.id}}\",\n  \"pilots\": [\n    { \"pilot\": \"{{pilot.name}}\", \"channel\": \"R1\" }\n  ],\n  \"makeCurrent\": false\n}",
        ["PUT races/{raceId}/pilots"] = "[\n  { \"pilot\": \"{{pilot.name}}\", \"channel\": \"R1\" }\n]",
        ["POST races/{raceId}/pilots"] = "{ \"pilot\": \"{{pilot.name}}\", \"channel\": \"R8\" }",
        ["POST races/{raceId}/laps"] = "{\n  \"pilot\": \"{{pilot.id}}\",\n  \"anchorDetectionId\": \"{{split.id}}\",\n  \"offsetMs\": 12000\n}",
        ["PATCH races/{raceId}/detections/{detectionId}"] = "{ \"valid\": false, \"validityType\": \"Marshall\" }",
        ["POST races/{raceId}/lap-corrections"] = "{\n  \"pilotId\": \"{{pilot.id}}\",\n  \"invalidate\": [\"{{lapLine.id}}\"],\n  \"add\": [\n    { \"anchorDetectionId\": \"{{split.id}}\", \"offsetMs\": 12000 }\n  ]\n}",
        ["PUT race-control/current"] = "{ \"raceId\": \"{{race.id}}\" }"
      });
    }

    /// <summary>
    /// Each key is "VERB template", for example "PATCH races/{raceId}/detections/{detectionId}".
    /// That key splits into "PATCH" and the rest of the template.
    /// </summary>
    private void Examples(Dictionary<string, string> examples)
    {
      foreach (var example in examples)
      {
        // The count of 2 splits only at the first space, so everything after the verb stays as one
        // template string.
        var verb = example.Key.Split(' ', 2);
        // This match is case-sensitive, unlike the admin-only set. First throws when no route
        // matches, so a stale example key makes Register fail.
        router.Routes.First(r => r.Method == verb[0] && r.Template == verb[1]).Example = example.Value;
      }
    }

    // --- model helpers ------------------------------------------------------

    /// <summary>Resolves a pilot by ID, by exact name, or by <c>ext:&lt;externalId&gt;</c>; when asked, creates one by name.</summary>
    private Pilot PilotRef(string reference, bool createIfMissing = false)
    {
      // Blank input is rejected as 400 before any lookup is tried.
      if (string.IsNullOrWhiteSpace(reference)) throw ApiException.BadRequest("a pilot is required");

      int ext;

      // External references are checked first and only among the event's pilots. They never create
      // a pilot, even with createIfMissing.
      if (TryExternalRef(reference, out ext))
      {
        var byExternal = eventManager.Event.Pilots.FirstOrDefault(x => x.ExternalID == ext);

        if (byExternal == null) throw ApiException.NotFound("pilot with externalId " + ext);

        return byExternal;
      }

      Guid id;
      // Anything that isn't a GUID is matched as a trimmed, case-insensitive name. If two pilots
      // share a name, the first one in the event list wins.
      var pilot = Guid.TryParse(reference, out id) ? eventManager.GetPilot(id)
        : eventManager.Event.Pilots.FirstOrDefault(x => string.Equals(x.Name, reference.Trim(), StringComparison.OrdinalIgnoreCase));

      // a pilot picked from the FPVTrackside database but not yet in this event is added to it rather
      // than being turned into an anonymous duplicate
      if (pilot == null && createIfMissing && id != Guid.Empty)
      {
        // When the reference parsed as a GUID, a pilot already in the pilot database is added to
        // the event as it is. A GUID found nowhere is not created and falls through to 404.
        pilot = AllPilots().FirstOrDefault(x => x.ID == id);

        if (pilot != null) eventManager.AddPilot(pilot);
      }

      if (pilot == null && createIfMissing && id == Guid.Empty)
      {
        // This branch is reached only for name references, because a failed Guid.TryParse leaves
        // id at Guid.Empty.
        pilot = eventManager.GetCreatePilot(reference.Trim());
        eventManager.AddPilot(pilot);
      }

      if (pilot == null) throw ApiException.NotFound("pilot '" + reference + "'");

      return pilot;
    }

    /// <summary>
    /// Every pilot FPVTrackside knows: the open event's pilot database first, then whatever the event itself holds.
    /// </summary>
    private List<Pilot> AllPilots()
    {
      // Keyed by ID, so an event pilot written after a database pilot with the same ID replaces
      // it. The returned order is not defined, so callers sort.
      var pilots = new Dictionary<Guid, Pilot>();

      // The database handle is disposed before the event's own pilots are merged in.
      using (var db = DatabaseFactory.Open(eventManager.EventId))
      {
        foreach (var pilot in db.All<Pilot>())
        {
          // Database entries with blank names are skipped. The event's own pilots are kept even
          // when their name is blank.
          if (pilot != null && !string.IsNullOrWhiteSpace(pilot.Name)) pilots[pilot.ID] = pilot;
        }
      }

      foreach (var pilot in eventManager.Event.Pilots)
      {
        if (pilot != null) pilots[pilot.ID] = pilot;
      }

      return pilots.Values.ToList();
    }

    private object PilotDatabase(ApiRequest r)
    {
      // A set of the event's pilot IDs, built once so that each database pilot is checked against
      // it in constant time.
      var inEvent = new HashSet<Guid>(eventManager.Event.Pilots.Where(p => p != null).Select(p => p.ID));

      return AllPilots().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Select(p =>
      {
        var dto = ToDto(p);
        dto.InEvent = inEvent.Contains(p.ID);
        if (!dto.InEvent.Value) dto.Channel = null; // the pilot database's last-used channel, not this event's
        return dto;
      }).ToList();
    }

    private Pilot PilotFilter(ApiRequest r)
    {
      // A missing or empty ?pilot gives null, which callers treat as no filter.
      var v = r.Query["pilot"];

      return string.IsNullOrEmpty(v) ? null : PilotRef(v);
    }

    /// <summary>
    /// Resolves a channel by event channel ID, hardware band-channel text (C1), frequency in MHz,
    /// or long name, preferring the event's own channel list over the standard channels.
    /// </summary>
    public static Channel ResolveChannel(string reference, IEnumerable<Channel> eventChannels)
    {
      // Blank input returns null rather than throwing, so callers can treat it as no channel.
      if (string.IsNullOrWhiteSpace(reference)) return null;

      var trimmed = reference.Trim();

      // The event's channels are searched before the standard list. A null event list is treated
      // as empty, so only the standard list is searched.
      foreach (var pool in new[] { eventChannels ?? Enumerable.Empty<Channel>(), Channel.AllChannels })
      {
        Guid id;

        // A GUID is matched only by ID. The continue moves on to the next pool, so a GUID is never
        // compared with names or frequencies, and one missing from both pools ends in 400.
        if (Guid.TryParse(trimmed, out id))
        {
          var byId = pool.FirstOrDefault(c => c.ID == id);

          if (byId != null) return byId;
          continue;
        }

        // Matches the band-channel text, either display name, or the band and number joined by a
        // space.
        var byBand = pool.FirstOrDefault(c =>
          string.Equals(c.GetBandChannelText(), trimmed, StringComparison.OrdinalIgnoreCase) ||
          string.Equals(c.DisplayName, trimmed, StringComparison.OrdinalIgnoreCase) ||
          string.Equals(c.UIDisplayName, trimmed, StringComparison.OrdinalIgnoreCase) ||
          string.Equals(c.Band + " " + c.Number, trimmed, StringComparison.OrdinalIgnoreCase));

        if (byBand != null) return byBand;

        int freq;

        // "5800 MHz" becomes "5800 " and then 5800, which is matched against Frequency. The > 1000
        // bound stops small numbers such as "4" being read as frequencies. Only the exact
        // spellings "MHz" and "mhz" are removed.
        if (int.TryParse(trimmed.Replace("MHz", "").Replace("mhz", "").Trim(), out freq) && freq > 1000)
        {
          var byFreq = pool.FirstOrDefault(c => c.Frequency == freq);

          if (byFreq != null) return byFreq;
        }
      }

      throw ApiException.BadRequest("unknown channel '" + reference + "'");
    }

    private Channel ChannelRef(string reference) => ResolveChannel(reference, eventManager.Channels);

    /// <summary>
    /// Parses an external reference (<c>ext:7</c>) used in place of a GUID, so another system can call the API
    /// with its own identifiers instead of keeping a lookup table of FPVTrackside GUIDs.
    /// </summary>
    public static bool TryExternalRef(string reference, out int ext)
    {
      // ext is cleared first so it is 0 on every false return.
      ext = 0;
      if (reference == null) return false;

      var trimmed = reference.Trim();

      // "ext:7" and " EXT:7 " both give 7. "ext:0" and "ext:abc" are refused. A sign such as
      // "ext:-3" parses and is accepted.
      return trimmed.StartsWith("ext:", StringComparison.OrdinalIgnoreCase) && int.TryParse(trimmed.Substring(4), out ext) && ext != 0;
    }

    /// <summary>A race accepts either its FPVTrackside ID or an external reference (<c>ext:7</c>).</summary>
    private Race RaceRef(ApiRequest r)
    {
      int ext;
      Race race;

      // External IDs are searched only among valid races. A GUID goes straight to GetRaceByRaceId,
      // and its result is then checked for validity.
      if (TryExternalRef(r.Param("raceId"), out ext))
        race = RaceManager.Races.FirstOrDefault(x => x.Valid && x.ExternalID == ext);
      else
        race = RaceManager.GetRaceByRaceId(r.GuidParam("raceId"));

      // An invalid race is reported as not found, the same as a missing one.
      if (race == null || !race.Valid) throw ApiException.NotFound("race");

      return race;
    }

    private Race CurrentRaceOr404()
    {
      var race = RaceManager.CurrentRace;

      if (race == null) throw ApiException.NotFound("current race (none is selected)");

      return race;
    }

    private IEnumerable<Round> Rounds()
    {
      // ToArray runs inside the lock. A lazy query would enumerate the list only after the lock
      // was released.
      lock (eventManager.Event.Rounds)
      {
        // Valid rounds in running order: by Order first, then by RoundNumber to break ties.
        return eventManager.Event.Rounds.Where(x => x.Valid).OrderBy(x => x.Order).ThenBy(x => x.RoundNumber).ToArray();
      }
    }

    private Round RoundRef(ApiRequest r)
    {
      int ext;
      Round round;

      if (TryExternalRef(r.Param("roundId"), out ext))
      {
        // Only valid rounds are searched, because Rounds() has already filtered them.
        round = Rounds().FirstOrDefault(x => x.ExternalID == ext);
      }
      else
      {
        var id = r.GuidParam("roundId");

        round = Rounds().FirstOrDefault(x => x.ID == id);
      }

      if (round == null) throw ApiException.NotFound("round");

      return round;
    }

    /// <summary>Names are the enum names, so they are what the API speaks (<c>Race</c>, <c>Elimination</c>, ...).</summary>
    private static EventTypes ParseEventType(string s, EventTypes fallback)
    {
      // A blank value keeps the caller's fallback, so an omitted eventType is not an error.
      if (string.IsNullOrWhiteSpace(s)) return fallback;

      EventTypes value;

      // Enum.TryParse also accepts numbers such as "2", even undefined ones, so digits are refused
      // here as well as None. Names are matched without regard to case.
      if (!Enum.TryParse(s.Trim(), true, out value) || value == EventTypes.None || int.TryParse(s, out int _))
        throw ApiException.BadRequest("unknown eventType '" + s + "'; use one of " + string.Join(", ", ApiDocs.EventTypeNames()));

      return value;
    }

    /// <summary>Refuses changes to a race that is running or is the selected race counting down to its start.</summary>
    private void NotWhileRunning(Race race)
    {
      // A start countdown counts as running only when this race is the selected race.
      if (race.Running || (race == RaceManager.CurrentRace && RaceManager.PreRaceStartDelay))
        throw ApiException.Conflict("the race is running");
    }

    // --- server -------------------------------------------------------------

    private object Info(ApiRequest r)
    {
      // The entry assembly can be null, in which case the executing assembly's version is used. A
      // missing version leaves the field null.
      return new ApiInfoDto
      {
        Product = "FPVTrackside",
        Version = (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).GetName().Version?.ToString(),
        ApiVersion = Version,
        EventId = eventManager.EventId,
        EventName = eventManager.Event?.Name,
        CanWrite = r.Caller.Role > ApiRole.None,
        Role = ApiAuth.RoleKey(r.Caller.Role),
        SignedInAs = r.Caller.Name,
        SignedInVia = r.Caller.Via,
        RaceControlEnabled = raceControl != null,
        Docs = "/" + Prefix + "/docs",
        OpenApi = "/" + Prefix + "/openapi.json"
      };
    }
  }
}
