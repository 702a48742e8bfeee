/*
 * Data shapes for the stage and meeting API, each described by Doc attributes. StageSummaryDto is
 * the list form, and StageDto extends it with races, standings and the diagrams that StageDiagrams
 * builds from DiagramNodeDto, DiagramSeatDto and DiagramEdgeDto. Sync and send results each wrap
 * the updated StageDto together with per-race problems. Patch and request classes use nullable
 * properties, so a field that is left out can be told apart from an explicit value. A meeting plan
 * nests pilots and rounds, and rounds nest races, all keyed by the external system's IDs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melraren.Api;

[Doc("A stage format FPVTrackside can run.")]
public class StageFormatDto
{
    /// <summary>
    /// The null! initialisers silence nullable warnings without supplying a value, so an instance
    /// built or deserialised without these properties still holds null.
    /// </summary>
    [Doc("Value for `format` when creating a stage.", Example = "elimination")]
    public string Kind { get; set; } = null!;

    [Doc("Name for people.")] public string Name { get; set; } = null!;
    [Doc("What it is and when to use it.")] public string Description { get; set; } = null!;

    [Doc("Which `setup` fields it reads.")]
    public List<string> Uses { get; set; } = null!;
}

[Doc("A pilot's place in the qualifying order.")]
public class SeedDto
{
    [Doc("Seed (1 = fastest).")] public int Seed { get; set; }
    /// <summary>
    /// PilotId is a Guid here, while stage requests take pilots as strings, so a seed list must be
    /// converted before it is passed as StageCreateRequest.Pilots.
    /// </summary>
    [Doc("Pilot ID.")] public Guid PilotId { get; set; }
    [Doc("Pilot name.")] public string Name { get; set; } = null!;

    [Doc("Best consecutive-laps time in seconds, or null with no time.")]
    public double? BestSeconds { get; set; }

    [Doc("Qualifying races the pilot flew.")]
    public int Races { get; set; }
}

/// <summary>
/// StageDto derives from this class, so every field here also appears on the full stage.
/// </summary>
[Doc("A stage in the list.")]
public class StageSummaryDto
{
    [Doc("Stage ID.")] public int Id { get; set; }
    [Doc("Name.")] public string Name { get; set; } = null!;

    [Doc("Format kind.", Values = ["elimination", "qualifier", "mainsprogression", "ladder", "mains"])]
    public string Format { get; set; } = null!;

    [Doc("Format name for people.")] public string FormatName { get; set; } = null!;
    [Doc("Number of pilots.")] public int PilotCount { get; set; }
    [Doc("Races in the stage (void ones excluded).")] public int RaceCount { get; set; }
    [Doc("Races with a result.")] public int RacesDone { get; set; }
    [Doc("Winner, once decided (null before).")] public string? Champion { get; set; }
    [Doc("True when the stage has finished.")] public bool IsComplete { get; set; }
    [Doc("Last change.")] public DateTime Updated { get; set; }
}

[Doc("A pilot in a stage race.")]
public class StagePilotDto
{
    [Doc("Pilot ID.")] public string PilotId { get; set; } = null!;

    [Doc("Pilot name.")] public string Name { get; set; } = null!;

    [Doc("Qualifying seed (1 = top).")] public int Seed { get; set; }

    /// <summary>
    /// Null until the race has been created in FPVTrackside.
    /// </summary>
    [Doc("Channel in FPVTrackside, once the race has been sent.")]
    public string? Channel { get; set; }
}

[Doc("One race of a stage.")]
public class StageRaceDto
{
    /// <summary>
    /// A prefixed ID such as A:W2-1 matches the node Id that StageDiagrams builds from the bracket
    /// ID plus a colon.
    /// </summary>
    [Doc("Race ID within the stage (e.g. W1-2, L3-1, CTA-1, A:W2-1).")]
    public string Id { get; set; } = null!;

    /// <summary>
    /// A diagram column equals the round, except for Chase-the-Ace races, which shift one column
    /// further for each earlier chase race.
    /// </summary>
    [Doc("Round within the stage (column).")]
    public int Round { get; set; }

    [Doc("Lane / group, e.g. Winners, Losers, Chase the Ace, Bracket A.")]
    public string Group { get; set; } = null!;

    /// <summary>
    /// Bracket is FPVTrackside's bracket, kept separate from Group, which is the display lane.
    /// </summary>
    [Doc("FPVTrackside race bracket the race is created with.",
        Values = ["None", "Winners", "Losers", "A", "B", "C"])]
    public string Bracket { get; set; } = null!;

    [Doc("Full heading, e.g. \"Winners Round 2 — Race 1\".")]
    public string Title { get; set; } = null!;

    /// <summary>
    /// State is a plain string, so clients compare against these exact lowercase values. In the
    /// flown state, Note carries the reason the result is not in the stage.
    /// </summary>
    [Doc("waiting = line-up not known yet or waiting on another race; ready = can be flown; sent = in FPVTrackside, not flown; running; flown = finished in FPVTrackside but the result isn't in the stage (see `note`); finished; void = not needed.",
        Values = ["waiting", "ready", "sent", "running", "flown", "finished", "void"])]
    public string State { get; set; } = null!;

    [Doc("Why the race is waiting, or what stopped a result being applied.")]
    public string? Note { get; set; }

    [Doc("Line-up, in seat order (in finishing order once finished, for formats that rank everyone).")]
    public List<StagePilotDto> Pilots { get; set; } = null!;

    [Doc("Pilots who advance.")] public List<string> Winners { get; set; } = null!;
    [Doc("Pilots who don't.")] public List<string> Losers { get; set; } = null!;
    /// <summary>
    /// Ties to StageRaceResultRequest.Placement, which may list only the advancing pilots as long
    /// as this many are ranked.
    /// </summary>
    [Doc("How many must be ranked for the result to count.")] public int ExpectedWinners { get; set; }
    [Doc("Whether a finished result may still be changed.")] public bool CanEdit { get; set; }

    /// <summary>
    /// Set through StageRaceResultRequest.Lock or StageRaceLockRequest.Locked.
    /// </summary>
    [Doc("Result entered by hand: FPVTrackside's timing won't overwrite it.")]
    public bool ManualLock { get; set; }

    /// <summary>
    /// Both FpvRaceId and FpvRaceName stay null until the race is sent.
    /// </summary>
    [Doc("The FPVTrackside race this race was sent to, or null.")]
    public Guid? FpvRaceId { get; set; }

    [Doc("Its name in FPVTrackside.")] public string? FpvRaceName { get; set; }
}

[Doc("A row of the stage's running order.")]
public class StageStandingDto
{
    [Doc("Rank.")] public int Rank { get; set; }
    [Doc("Pilot ID.")] public string PilotId { get; set; } = null!;
    [Doc("Pilot name.")] public string Name { get; set; } = null!;
    [Doc("Format-specific detail, e.g. \"47 pts\".")]
    public string Detail { get; set; } = null!;

    [Doc("Rank not decided on the track (a tie, or inferred for knocked-out pilots).")]
    public bool Tied { get; set; }
}

[Doc("A race in the stage diagram.")]
public class DiagramNodeDto
{
    /// <summary>
    /// Id carries the bracket prefix and Label keeps the raw race ID, so two bracket diagrams can
    /// share labels. Edges refer to Id.
    /// </summary>
    [Doc("Race ID.")] public string Id { get; set; } = null!;
    [Doc("Column.")] public int Column { get; set; }
    /// <summary>
    /// StageDiagrams uses "winners" when the race has no bracket. Filler races never become nodes.
    /// </summary>
    [Doc("Lane: winners, losers, grand-final, chase-the-ace.")] public string Lane { get; set; } = null!;
    [Doc("Short label, e.g. W2-1.")] public string Label { get; set; } = null!;
    [Doc("Seats: known pilots, or where a seat will come from.")]
    public List<DiagramSeatDto> Seats { get; set; } = null!;
}

[Doc("One seat in a diagram race.")]
public class DiagramSeatDto
{
    /// <summary>
    /// StageDiagrams fills a seat in one of two forms. A predicted seat sets only FromRace and
    /// FromRank. A known pilot sets PilotId, Name, Position and Advanced.
    /// </summary>
    [Doc("Pilot ID when known.")] public string? PilotId { get; set; }
    [Doc("Pilot name when known.")] public string? Name { get; set; }
    /// <summary>
    /// 0 when the race is incomplete or the pilot is not in its winners or losers.
    /// </summary>
    [Doc("Finishing position in this race, once run.")] public int Position { get; set; }
    /// <summary>
    /// True only when the race is complete and the pilot is among its winners.
    /// </summary>
    [Doc("Advanced from this race.")] public bool Advanced { get; set; }

    [Doc("For a seat not filled yet: the race it comes from.")]
    public string? FromRace { get; set; }

    /// <summary>
    /// Copied from the predicted slot's source rank, while FromRace gets the bracket prefix.
    /// </summary>
    [Doc("…and the finishing place in that race (1 = winner).")]
    public int FromRank { get; set; }
}

[Doc("A line in the stage diagram: pilots flow from one race to another.")]
public class DiagramEdgeDto
{
    [Doc("Source race.")] public string From { get; set; } = null!;
    [Doc("Destination race.")] public string To { get; set; } = null!;

    /// <summary>
    /// Ascending with no duplicates. The list can be empty when the source race has not finished
    /// and no predicted slot gives a positive rank.
    /// </summary>
    [Doc("Finishing places in the source race that take this line, e.g. [1,2].")]
    public List<int> Ranks { get; set; } = null!;
}

[Doc("Stage diagram: races laid out by column and lane, and how pilots flow between them. Present for elimination-style formats (one per bracket for bracket progression).")]
public class DiagramDto
{
    /// <summary>
    /// Null for elimination and qualifier diagrams.
    /// </summary>
    [Doc("Diagram title (the bracket, for bracket progression).")]
    public string? Title { get; set; }

    [Doc("Races.")] public List<DiagramNodeDto> Nodes { get; set; } = null!;
    [Doc("Flow between races.")] public List<DiagramEdgeDto> Edges { get; set; } = null!;
}

[Doc("A stage with its races, standings and diagram.")]
public class StageDto : StageSummaryDto
{
    [Doc("Setup the stage was created with.")]
    public Seeder.StageSetup Setup { get; set; } = null!;

    [Doc("Pilots in seed order.")] public List<StagePilotDto> Pilots { get; set; } = null!;

    /// <summary>
    /// Entries are nullable per seat here, while StageCreateRequest takes a nullable list of
    /// non-null strings.
    /// </summary>
    [Doc("Channel per seat (empty = FPVTrackside picks free channels).")]
    public List<string?> SeatChannels { get; set; } = null!;

    [Doc("Apply results from FPVTrackside automatically when a sent race finishes.")]
    public bool AutoResults { get; set; }

    [Doc("Create each race in FPVTrackside automatically as soon as its line-up is known.")]
    public bool AutoSend { get; set; }

    [Doc("How the page lays it out.",
        Values = ["bracket-grid", "ladder-grid", "mains-table", "mains-progression-tabs"])]
    public string Layout { get; set; } = null!;

    [Doc("Every race, in running order.")]
    public List<StageRaceDto> Races { get; set; } = null!;

    [Doc("Running order / final standings.")]
    public List<StageStandingDto> Standings { get; set; } = null!;

    /// <summary>
    /// StageDiagrams.Build returns an empty list for any format without a projection.
    /// </summary>
    [Doc("Stage diagrams (empty for ladder and points mains).")]
    public List<DiagramDto> Diagrams { get; set; } = null!;
}

[Doc("Outcome of pulling results from FPVTrackside.")]
public class StageSyncDto
{
    [Doc("Races whose result was recorded or updated.")]
    public List<string> Applied { get; set; } = null!;

    /// <summary>
    /// Keyed by race ID, so each race reports at most one reason.
    /// </summary>
    [Doc("Races whose FPVTrackside result differs but couldn't be applied, with why.")]
    public Dictionary<string, string> Problems { get; set; } = null!;

    [Doc("The stage after the sync.")] public StageDto Stage { get; set; } = null!;
}

[Doc("Races sent to FPVTrackside.")]
public class StageSendDto
{
    [Doc("Race IDs sent (or refreshed).")] public List<string> Sent { get; set; } = null!;
    [Doc("Races that couldn't be sent, with why.")]
    public Dictionary<string, string> Problems { get; set; } = null!;

    [Doc("The stage after sending.")] public StageDto Stage { get; set; } = null!;
}

[Doc("A new stage.")]
public class StageCreateRequest
{
    [Doc("Name.", Required = true, Example = "Open Class Finals")]
    public string Name { get; set; } = null!;

    [Doc("Format kind (see GET /stages/formats).", Example = "elimination")]
    public string Format { get; set; } = null!;

    /// <summary>
    /// Null means every setting takes its default.
    /// </summary>
    [Doc("Format settings. Leave out anything to use the default.")]
    public Seeder.StageSetup? Setup { get; set; }

    /// <summary>
    /// List order is the seeding: index 0 is the top seed.
    /// </summary>
    [Doc("Pilots in seed order, top seed first (IDs or names). Pilots from FPVTrackside's pilot database (GET /pilots/database) who aren't in the event are added to it; a new name creates a pilot. GET /stages/seeding gives the qualifying order.", Required = true)]
    public List<string> Pilots { get; set; } = null!;

    [Doc("Channel per seat, e.g. [\"R1\",\"R2\",\"R7\",\"R8\"]. Leave out to let FPVTrackside pick free channels.")]
    public List<string>? SeatChannels { get; set; }

    /// <summary>
    /// A plain bool, so leaving it out means false.
    /// </summary>
    [Doc("Create races in FPVTrackside automatically as their line-ups become known (round 1 straight away).")]
    public bool AutoSend { get; set; }
}

[Doc("Changes to a stage. Leave out anything you aren't changing.")]
public class StagePatchRequest
{
    /// <summary>
    /// Null properties leave the stage unchanged. The bool? types let false be sent as a real
    /// change.
    /// </summary>
    [Doc("New name.")] public string? Name { get; set; }
    [Doc("Channel per seat.")] public List<string>? SeatChannels { get; set; }
    [Doc("Apply results from FPVTrackside automatically.")] public bool? AutoResults { get; set; }

    [Doc("Create races in FPVTrackside automatically as their line-ups become known. Switching it on sends the races that are ready now.")]
    public bool? AutoSend { get; set; }
}

[Doc("A race's result, entered by hand.")]
public class StageRaceResultRequest
{
    [Doc("Finishing order, winner first (pilot IDs or names). Give everyone, or at least the pilots who advance.",
        Required = true)]
    public List<string> Placement { get; set; } = null!;

    /// <summary>
    /// Nullable so that leaving it out can be told apart from an explicit false.
    /// </summary>
    [Doc("Stop FPVTrackside's timing overwriting this result (default true).")]
    public bool? Lock { get; set; }
}

[Doc("Lock or unlock a race's result.")]
public class StageRaceLockRequest
{
    /// <summary>
    /// Nullable, so a request that omits it is detectable instead of being read as false.
    /// </summary>
    [Doc("True = timing won't overwrite the result; false = it may again.", Required = true)]
    public bool? Locked { get; set; }
}

[Doc("Options for sending races to FPVTrackside.")]
public class StageRaceSendRequest
{
    [Doc("Also select the (first) race on the race-director screen.")]
    public bool MakeCurrent { get; set; }
}

[Doc("Changes to a race.")]
public class RacePatchRequest
{
    /// <summary>
    /// Null leaves the ID alone, 0 clears it, and any other value sets it.
    /// </summary>
    [Doc("An external system's ID (0 clears it).")]
    public int? ExternalId { get; set; }

    /// <summary>
    /// Null leaves the target laps unchanged.
    /// </summary>
    [Doc("Laps to finish (refused while the race is running).")]
    public int? TargetLaps { get; set; }
}

[Doc("The event's channels, in order.")]
public class ChannelsRequest
{
    [Doc("Labels, frequencies or IDs.", Required = true)]
    public List<string> Channels { get; set; } = null!;
}

// ---------------------------------------------------------------------------
// Meeting — the whole event, and syncing it from an external system.
// ---------------------------------------------------------------------------

[Doc("The whole meeting.")]
public class MeetingDto
{
    /// <summary>
    /// Event, Pilots, Rounds and RaceControl carry no Doc text of their own.
    /// </summary>
    public EventDto Event { get; set; } = null!;
    public List<PilotDto> Pilots { get; set; } = null!;
    public List<RoundDto> Rounds { get; set; } = null!;

    [Doc("Every race in running order; laps and results are left out with ?laps=false.")]
    public List<RaceDto> Races { get; set; } = null!;

    [Doc("The race selected in FPVTrackside, or null.")]
    public Guid? CurrentRaceId { get; set; }

    public RaceControlDto RaceControl { get; set; } = null!;
}

[Doc("A meeting plan from an external system. Every item is keyed by that system's own ID.")]
public class MeetingPlanRequest
{
    [Doc("Pilots to have in the event.")] public List<PlanPilot>? Pilots { get; set; }

    [Doc("Rounds, each with its races in running order.")]
    public List<PlanRound>? Rounds { get; set; }

    /// <summary>
    /// Defaults to false, so races missing from the plan are kept unless asked for.
    /// </summary>
    [Doc("Delete races that have an externalId, haven't been run and aren't in this plan.")]
    public bool RemoveMissing { get; set; }

    [Doc("Change nothing; report what would change.")]
    public bool DryRun { get; set; }
}

/// <summary>
/// Matched by ExternalId. The nullable fields can be left out of the plan.
/// </summary>
public class PlanPilot
{
    [Doc("The external system's pilot ID.", Required = true)]
    public int ExternalId { get; set; }

    [Doc("Name (callsign).", Required = true)]
    public string Name { get; set; } = null!;

    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? DiscordId { get; set; }
    public bool? PracticePilot { get; set; }

    [Doc("Default channel for the event.")]
    public string? Channel { get; set; }
}

public class PlanRound
{
    [Doc("The external system's round ID.", Required = true)]
    public int ExternalId { get; set; }

    [Doc("Race type, for a new round. Defaults to the event's.")]
    public string? EventType { get; set; }

    [Doc("Custom name.")] public string? Name { get; set; }

    /// <summary>
    /// Races are listed in running order within the round.
    /// </summary>
    public List<PlanRace>? Races { get; set; }
}

public class PlanRace
{
    [Doc("The external system's race ID.", Required = true)]
    public int ExternalId { get; set; }

    /// <summary>
    /// The ext:&lt;externalId&gt; form refers to a PlanPilot by the external ID given in the same
    /// plan.
    /// </summary>
    [Doc("Seats. A pilot is an ID, a name or ext:<externalId>.")]
    public List<RacePilotRequest>? Pilots { get; set; }

    /// <summary>
    /// Null keeps the event's lap count.
    /// </summary>
    [Doc("Laps to finish, if not the event's.")]
    public int? TargetLaps { get; set; }
}

[Doc("What a meeting sync did (or, on a dry run, would do).")]
public class MeetingSyncResultDto
{
    public bool DryRun { get; set; }

    /// <summary>
    /// Counts created, updated and removed items only, not unchanged, locked or conflict entries.
    /// </summary>
    [Doc("How many items were created, updated or removed.")]
    public int Changed { get; set; }

    public List<SyncItemDto>? Pilots { get; set; }
    public List<SyncItemDto>? Rounds { get; set; }
    public List<SyncItemDto>? Races { get; set; }
    /// <summary>
    /// Initialised to an empty list, unlike the three nullable lists above, so it is never null
    /// after construction.
    /// </summary>
    public List<string> Warnings { get; set; } = [];
}

public class SyncItemDto
{
    public int ExternalId { get; set; }

    /// <summary>
    /// Null for an item that a dry run would create, since no FPVTrackside ID exists yet.
    /// </summary>
    [Doc("FPVTrackside's ID (null for something a dry run would create).")]
    public Guid? Id { get; set; }

    [Doc("What happened.",
        Values = ["created", "updated", "unchanged", "removed", "locked", "conflict"])]
    public string Action { get; set; } = null!;

    public string? Message { get; set; }
}
