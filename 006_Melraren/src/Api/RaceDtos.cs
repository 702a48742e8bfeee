/*
 * Data shapes that the HTTP API returns and accepts for races, laps, timing crossings, results and
 * race control, and for edits to events, pilots, rounds and races. Most types and properties carry
 * a Doc attribute whose text, with optional Example, Values and Required settings, describes them.
 * Response types nest one another: RaceDto holds LapDto and ResultDto lists, and PilotLapsDto
 * pairs DetectionDto with LapDto. Request fields are mostly nullable, so a field left out of the
 * JSON stays null and can be told apart from a real zero or false.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melraren.Api;

#region dto models

/// <summary>
/// Adds the lap and result lists on top of every RaceSummaryDto field; RaceControlDto holds only
/// the summary type for its current and next race, so those carry no laps.
/// </summary>
[Doc("A race (heat) with its laps and results.")]
public class RaceDto : RaceSummaryDto
{
    [Doc("Every lap, valid and invalid, ordered by time.")]
    public List<LapDto> Laps { get; set; }

    [Doc("Results, best first. Empty until the race has results.")]
    public List<ResultDto> Results { get; set; }
}

/// <summary>
/// A lap is tied to the lap-line DetectionDto that ended it through DetectionId. By these
/// descriptions, a lap running from 12.0 s to 27.5 s of race time has LengthSeconds 15.5 and
/// RaceTimeSeconds 27.5.
/// </summary>
[Doc("A lap: the time between two lap-line crossings (or the race start and the first one).")]
public class LapDto
{
    [Doc("Lap ID.")]
    public Guid Id { get; set; }
    [Doc("ID of the lap-line crossing that ended the lap. Use it to change the lap's validity.")]
    public Guid DetectionId { get; set; }
    [Doc("Pilot ID.")]
    public Guid PilotId { get; set; }
    [Doc("Lap number. 0 is the holeshot (start to the first crossing).")]
    public int Number { get; set; }
    [Doc("Whether the lap counts.")]
    public bool Valid { get; set; }
    [Doc("When the lap started.")]
    public DateTime Start { get; set; }
    [Doc("When the lap ended.")]
    public DateTime End { get; set; }
    [Doc("Lap time in seconds.")]
    public double LengthSeconds { get; set; }
    [Doc("Time from the race start to the end of the lap, in seconds.")]
    public double RaceTimeSeconds { get; set; }
}

/// <summary>
/// Time appears twice: as a clock value and as RaceTimeMs, whole milliseconds from the start, so a
/// crossing 1.5 s before the start reads -1500. By the docs, IsLapEnd true goes with
/// TimingSystemIndex 0.
/// </summary>
[Doc("One timing-system crossing: a lap line (isLapEnd) or a split gate.")]
public class DetectionDto
{
    [Doc("Detection ID.")]
    public Guid Id { get; set; }
    [Doc("Pilot ID.")]
    public Guid PilotId { get; set; }
    [Doc("When the crossing happened.")]
    public DateTime Time { get; set; }
    [Doc("Milliseconds after the race start (negative before it).")]
    public long RaceTimeMs { get; set; }
    [Doc("True for the lap line, false for a split gate.")]
    public bool IsLapEnd { get; set; }
    [Doc("0 = lap line, 1+ = split gate number.")]
    public int TimingSystemIndex { get; set; }
    [Doc("What recorded it.", Example = "RotorHazard")]
    public string TimingSystemType { get; set; }
    [Doc("Lap number the crossing belongs to.")]
    public int LapNumber { get; set; }
    [Doc("Whether it counts.")]
    public bool Valid { get; set; }
    [Doc("Who last set the validity.", Values = new[] { "Auto", "ManualOverride", "Marshall" })]
    public string ValidityType { get; set; }
    [Doc("Signal peak reported by the timer (0 if none).")]
    public int Peak { get; set; }
}

[Doc("A pilot's result in a race.")]
public class ResultDto
{
    [Doc("Pilot ID.")]
    public Guid PilotId { get; set; }
    [Doc("Pilot name.")]
    public string Name { get; set; }
    [Doc("Finishing position.")]
    public int Position { get; set; }
    [Doc("Points awarded.")]
    public int Points { get; set; }
    [Doc("Laps completed.")]
    public int LapsFinished { get; set; }
    [Doc("Total time in seconds.")]
    public double TimeSeconds { get; set; }
    [Doc("Did not finish.")]
    public bool Dnf { get; set; }
}

/// <summary>
/// State is text documented with five names, not an enum value. CanStart and RaceControlEnabled are
/// reported separately, so a client wanting to start a race over HTTP needs both to be true.
/// </summary>
[Doc("The race director's state: which race is selected and what it is doing.")]
public class RaceControlDto
{
    [Doc("none = no race selected, ready = selected and not started, starting = start countdown, running, finished.",
        Values = new[] { "none", "ready", "starting", "running", "finished" })]
    public string State { get; set; }
    [Doc("Whether a start would be accepted now.")]
    public bool CanStart { get; set; }
    [Doc("Whether race start/stop over HTTP is switched on in FPVTrackside's settings.")]
    public bool RaceControlEnabled { get; set; }
    [Doc("Seconds the current race has been running (0 if it isn't).")]
    public double ElapsedSeconds { get; set; }
    [Doc("The selected race, or null.")]
    public RaceSummaryDto CurrentRace { get; set; }
    [Doc("The race after the selected one, or null.")]
    public RaceSummaryDto NextRace { get; set; }
}

/// <summary>
/// Ok is also true when the same correction had already been applied, and Added is then 0; so Added
/// alone does not tell success from failure, while an empty Error does.
/// </summary>
[Doc("Result of a lap correction.")]
public class LapCorrectionResultDto
{
    [Doc("True when the correction was applied (or had already been).")]
    public bool Ok { get; set; }
    [Doc("Empty on success.")]
    public string Error { get; set; }
    [Doc("Lap-line crossings marked invalid.")]
    public int Invalidated { get; set; }
    [Doc("Lap-line crossings added. 0 for a repeat of a correction already applied.")]
    public int Added { get; set; }
    [Doc("The pilot's laps in the race after the change.")]
    public List<LapDto> Laps { get; set; }
}

[Doc("The pilot's laps in a race after a change.")]
public class PilotLapsDto
{
    [Doc("Race ID.")]
    public Guid RaceId { get; set; }
    [Doc("Pilot ID.")]
    public Guid PilotId { get; set; }
    [Doc("Crossings this call created.")]
    public List<DetectionDto> Created { get; set; }
    [Doc("All the pilot's laps in the race, ordered by time.")]
    public List<LapDto> Laps { get; set; }
}

/// <summary>
/// Every field is a reference or nullable, so one left out is null and means no change. A blank
/// body read with ApiRequest.BodyAs gives a new instance with all fields null, which changes
/// nothing.
/// </summary>
[Doc("Changes to the event. Leave out anything you aren't changing.")]
public class EventPatchRequest
{
    [Doc("New name.")] public string Name { get; set; }
    [Doc("Laps per race (refused when rules are locked).")] public int? Laps { get; set; }
    [Doc("Consecutive laps used for personal bests (refused when rules are locked).")] public int? PbLaps { get; set; }
    [Doc("Race length in seconds (refused when rules are locked).")] public int? RaceLengthSeconds { get; set; }
    [Doc("Default race type for new rounds.", Example = "Race")] public string EventType { get; set; }
    [Doc("Laps shorter than this are ignored, in seconds.")] public double? MinLapTimeSeconds { get; set; }
    [Doc("Packs a pilot may fly before FPVTrackside warns (0 = no limit).")] public int? PackLimit { get; set; }
    [Doc("Event start date.")] public DateTime? Start { get; set; }
}

/// <summary>
/// Only Name is required. ExternalId is nullable, so leaving it out differs from sending a number,
/// and a sent value must not match another pilot's in the event.
/// </summary>
[Doc("A pilot to add to the event. An existing pilot of the same name (in the event or FPVTrackside's pilot list) is reused.")]
public class PilotCreateRequest
{
    [Doc("Name (callsign).", Required = true, Example = "Skyhopper")] public string Name { get; set; }
    [Doc("Default channel (label like \"R1\", a frequency, or a channel ID). Leave out to use the least-used channel.")] public string Channel { get; set; }
    [Doc("First name.")] public string FirstName { get; set; }
    [Doc("Last name.")] public string LastName { get; set; }
    [Doc("An external system's ID for the pilot. Must be unique in the event.")] public int? ExternalId { get; set; }
}

[Doc("Changes to a pilot. Leave out anything you aren't changing.")]
public class PilotPatchRequest
{
    [Doc("Name (callsign).")] public string Name { get; set; }
    [Doc("First name.")] public string FirstName { get; set; }
    [Doc("Last name.")] public string LastName { get; set; }
    [Doc("Discord user ID.")] public string DiscordId { get; set; }
    [Doc("Aircraft.")] public string Aircraft { get; set; }
    [Doc("Catch phrase.")] public string CatchPhrase { get; set; }
    [Doc("Practice pilot (not scored).")] public bool? PracticePilot { get; set; }
    [Doc("Velocidrone user ID.")] public string VelocidroneUid { get; set; }
    [Doc("Default channel for the event (label, frequency or ID).")] public string Channel { get; set; }
    /// <summary>
    /// Three cases: null leaves the ID alone, 0 clears it, and any other number sets it.
    /// </summary>
    [Doc("An external system's ID (0 clears it).")] public int? ExternalId { get; set; }
}

[Doc("A new, empty round.")]
public class RoundCreateRequest
{
    [Doc("Race type. Defaults to the event's type.", Example = "Race")] public string EventType { get; set; }
    [Doc("Custom name.")] public string Name { get; set; }
    [Doc("An external system's ID for the round.")] public int? ExternalId { get; set; }
}

[Doc("Changes to a round.")]
public class RoundPatchRequest
{
    /// <summary>
    /// Null leaves the name alone and an empty string clears it, the same three-way idea the
    /// ExternalId field uses with 0.
    /// </summary>
    [Doc("Custom name (empty string clears it).")] public string Name { get; set; }
    [Doc("An external system's ID (0 clears it).")] public int? ExternalId { get; set; }
}

[Doc("A pilot to seat in a race.")]
public class RacePilotRequest
{
    [Doc("Pilot ID or name. A name not in the event adds the pilot to the event.", Required = true, Example = "Skyhopper")] public string Pilot { get; set; }
    [Doc("Channel (label like \"R1\", a frequency, or an ID). Leave out to use a free one.")] public string Channel { get; set; }
}

/// <summary>
/// RoundId decides where the race goes. With it, the race joins that round and EventType is not
/// used; without it, a new round is made, typed by EventType or else by the event's type.
/// MakeCurrent is a plain bool, so leaving it out means false.
/// </summary>
[Doc("A new race.")]
public class RaceCreateRequest
{
    [Doc("Round to add it to. Leave out to start a new round.")] public Guid? RoundId { get; set; }
    [Doc("Race type of the new round, when roundId is left out. Defaults to the event's type.")] public string EventType { get; set; }
    [Doc("Pilots to seat.")] public List<RacePilotRequest> Pilots { get; set; }
    [Doc("Select the race in FPVTrackside once it's created (refused while another race is running).")] public bool MakeCurrent { get; set; }
    [Doc("An external system's ID for the race, e.g. the BRIVILIN platform's bracket race (finished results are linked back by it).")] public int? ExternalId { get; set; }
    [Doc("Laps to finish, if not the event's.")] public int? TargetLaps { get; set; }
}

/// <summary>
/// Three alternatives place the crossing: an absolute Time, RaceTimeMs from the race start, or
/// AnchorDetectionId plus OffsetMs. For example, an anchor split at 20000 ms race time with
/// OffsetMs 3500 puts the lap line at 23500 ms.
/// </summary>
[Doc("A lap-line crossing to add. Give exactly one of: time; raceTimeMs; or anchorDetectionId with offsetMs.")]
public class LapCreateRequest
{
    [Doc("Pilot ID or name.", Required = true)] public string Pilot { get; set; }
    [Doc("When the pilot crossed the lap line (ISO 8601).")] public DateTime? Time { get; set; }
    [Doc("Milliseconds after the race start.")] public long? RaceTimeMs { get; set; }
    [Doc("A crossing of the same pilot to measure from (usually a split gate). Immune to clock differences between machines.")] public Guid? AnchorDetectionId { get; set; }
    [Doc("Milliseconds after the anchor (1 to 600000).")] public long? OffsetMs { get; set; }
}

[Doc("Whether a crossing counts.")]
public class DetectionPatchRequest
{
    /// <summary>
    /// Nullable although required, so an omitted value arrives as null and can be refused instead
    /// of silently reading as false.
    /// </summary>
    [Doc("Count it (true) or not (false).", Required = true)] public bool? Valid { get; set; }
    [Doc("Recorded as who changed it. Defaults to ManualOverride.", Values = new[] { "ManualOverride", "Marshall" })] public string ValidityType { get; set; }
}

/// <summary>
/// Both fields are non-nullable, so one left out of the JSON takes its type's default; an omitted
/// OffsetMs becomes 0, below the documented 1 to 600000 range.
/// </summary>
[Doc("A missed lap line to add, measured from another crossing of the same pilot.")]
public class LapCorrectionAdd
{
    [Doc("Detection to measure from (usually a split gate).", Required = true)] public Guid AnchorDetectionId { get; set; }
    [Doc("Milliseconds after the anchor (1 to 600000).", Required = true)] public long OffsetMs { get; set; }
}

/// <summary>
/// Invalidate and Add have no initializer, so either list is null when left out of the JSON. Each
/// Add entry uses the same anchor-plus-offset placement as LapCreateRequest.
/// </summary>
[Doc("A lap-timing fix for one pilot in one race: false lap lines to invalidate and missed ones to add. Validated in full before anything changes; repeating it is harmless.")]
public class LapCorrectionRequest
{
    [Doc("Pilot ID.", Required = true)] public Guid PilotId { get; set; }
    [Doc("Lap-line detection IDs to mark invalid (recorded as Marshall).")] public List<Guid> Invalidate { get; set; }
    [Doc("Missed lap lines to add.")] public List<LapCorrectionAdd> Add { get; set; }
}

/// <summary>
/// VideoCheck defaults to false, so a blank body read with ApiRequest.BodyAs starts the race
/// without the video-check scene.
/// </summary>
public class StartRaceRequest
{
    [Doc("Show the video-check scene first, as the Start button does when \"Auto race start video check\" is on.")]
    public bool VideoCheck { get; set; }
}

[Doc("The race to select in FPVTrackside.")]
public class CurrentRaceRequest
{
    /// <summary>
    /// Nullable so that null is an explicit request to clear the selection, distinct from choosing
    /// a race.
    /// </summary>
    [Doc("Race ID, or null to clear the selection.")]
    public Guid? RaceId { get; set; }
}

#endregion
