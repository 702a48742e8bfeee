/*
 * Provides the REST handlers for stages (seeding, creating, patching, deleting, sending, syncing
 * and entering results) and for patching races, and it registers the meeting-sync routes. A
 * typical stage handler first resolves the stage and any pilot or channel references from the
 * request. It then calls the shared `stages` service, often inside `EngineCall`. It usually
 * re-reads the record from `stages.Store` and answers with `Full`, which builds the DTO from
 * `Fill` and one `StageRace` per bracket race. Race selection goes through `RaceManager`. Round
 * and race changes are written through a database opened per change for `eventManager.EventId`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaceLib;
using Melraren.Seeder;

namespace Melraren.Api;

public partial class RestApi {
	object Seeding(ApiRequest r) {
		// `laps` stays 0 when the query value is missing or isn't a number, because int.TryParse
		// sets its out value to 0 on failure.
		int.TryParse(r.Query["laps"], out int laps);
		string[] refs = r.Query.GetValues("round") ?? new string[0];
		List<Round> rounds = new List<Round>();
		// The `round` parameter may repeat, and each value may hold comma-separated IDs, with
		// empty pieces skipped. For example, `?round=a,b&round=c` yields a, b and c. A piece that
		// isn't a GUID, or that matches no round, fails the whole request with 404.
		foreach (string s in refs.SelectMany(x => x.Split(',')).Where(x => x.Length > 0)) {
			Round round = Guid.TryParse(s, out Guid id) ? Rounds().FirstOrDefault(x => x.ID == id) : null;
			if (round == null) throw ApiException.NotFound("round " + s);
			rounds.Add(round);
		}
		// Null pilot slots and practice pilots are never offered for seeding.
		List<StageService.SeedRow> rows = stages.Seeding(rounds, laps, eventManager.Event.Pilots.Where(p => p != null && !p.PracticePilot));
		// Unless `pilots=all`, pilots with no races are dropped before seeds are numbered. The
		// numbering therefore stays 1-based and contiguous in the order `Seeding` returned.
		if (r.Query["pilots"] != "all") rows = rows.Where(x => x.Races > 0).ToList();
		return rows.Select((x, i) => new SeedDto {
			Seed = i + 1,
			PilotId = x.Pilot.ID,
			Name = x.Pilot.Name,
			BestSeconds = x.Best.HasValue ? Math.Round(x.Best.Value.TotalSeconds, 3) : null,
			Races = x.Races
		}).ToList();
	}

	object CreateStage(ApiRequest r) {
		StageCreateRequest body = r.BodyAs<StageCreateRequest>();
		if (string.IsNullOrWhiteSpace(body.Name)) throw ApiException.BadRequest("name is required");
		// A blank format falls back to "elimination". Otherwise it is trimmed and lowercased, so "
		// Double " is matched as "double", but the error text echoes the raw value.
		string format = string.IsNullOrWhiteSpace(body.Format) ? "elimination" : body.Format.Trim().ToLowerInvariant();
		if (!StageFormats.Any(f => f.Kind == format))
			throw ApiException.BadRequest("unknown format '" + body.Format + "'; use one of " + string.Join(", ", StageFormats.Select(f => f.Kind)));
		// The minimum of 2 counts the raw entries. Duplicates are rejected only after resolution
		// below.
		if (body.Pilots == null || body.Pilots.Count < 2) throw ApiException.BadRequest("a stage needs at least 2 pilots");
		List<Pilot> pilots = new List<Pilot>();
		foreach (string s in body.Pilots) {
			Pilot pilot = PilotRef(s, true);
			// Duplicates are compared after resolution, so an ID and a name that point to the same
			// pilot also collide.
			if (pilots.Contains(pilot)) throw ApiException.BadRequest(pilot.Name + " is listed twice");
			pilots.Add(pilot);
		}
		// Seat channels are only checked here. The original strings, not the resolved channels, go
		// to `Create`.
		foreach (string s in body.SeatChannels ?? new List<string>()) ChannelRef(s);
		StageSetup setup = body.Setup ?? new StageSetup();
		if (setup.MainsRosters != null)
			setup.MainsRosters = setup.MainsRosters.ToDictionary(kv => kv.Key, kv => kv.Value.Select(x => PilotRef(x, false).ID.ToString()).ToList());
		StageRecord rec = EngineCall(() => stages.Create(body.Name.Trim(), format, setup, pilots, body.SeatChannels));
		if (body.AutoSend) stages.SetAutoSend(rec, true);
		Log("stage created " + rec.Name);
		// The record is re-read from the store because SetAutoSend may have replaced it.
		return Full(stages.Store.Get(rec.Id));
	}

	object PatchStage(ApiRequest r) {
		StageRecord rec = StageRef(r);
		StagePatchRequest b = r.BodyAs<StagePatchRequest>();
		// A null name leaves the name unchanged, while a whitespace-only name is rejected.
		if (b.Name != null) {
			if (b.Name.Trim().Length == 0) throw ApiException.BadRequest("name can't be empty");
			stages.Rename(rec, b.Name.Trim());
		}
		if (b.SeatChannels != null) {
			foreach (string s in b.SeatChannels) ChannelRef(s);
			stages.SetSeatChannels(rec, b.SeatChannels);
		}
		if (b.AutoSend.HasValue) stages.SetAutoSend(rec, b.AutoSend.Value);
		// Turning auto results on runs an immediate sync whose outcomes are discarded. Turning it
		// off does nothing more.
		if (b.AutoResults.HasValue) {
			stages.SetAutoResults(rec, b.AutoResults.Value);
			if (b.AutoResults.Value) stages.Sync(rec);
		}
		// Changes are applied in a fixed order: name, seats, auto send, then auto results. Nothing
		// here undoes an earlier step if a later one throws.
		return Full(stages.Store.Get(rec.Id));
	}

	object DeleteStage(ApiRequest r) {
		StageRecord rec = StageRef(r);
		stages.Delete(rec);
		Log("stage deleted " + rec.Name);
		return new OkDto { Message = rec.Name + " deleted" };
	}

	object SendReady(ApiRequest r) {
		StageRecord rec = StageRef(r);
		StageRaceSendRequest b = r.BodyAs<StageRaceSendRequest>();
		List<Race> sent = stages.SendReady(rec, false, out Dictionary<string, string> problems);
		Race first = sent.FirstOrDefault();
		// Each sent race is reported by its stage race ID, found through `rec.Links`, whose keys
		// are stage race IDs and whose values are race IDs.
		List<string> ids = sent.Select(x => rec.Links.First(l => l.Value == x.ID).Key).ToList();
		// Only the first sent race is selected.
		if (b.MakeCurrent && first != null) SelectRace(first);
		Log("stage " + rec.Name + " sent " + ids.Count + " races");
		return new StageSendDto { Sent = ids, Problems = problems, Stage = Full(stages.Store.Get(rec.Id)) };
	}

	object SendStageRace(ApiRequest r) {
		StageRecord rec = StageRef(r);
		StageRaceSendRequest b = r.BodyAs<StageRaceSendRequest>();
		Race race = EngineCall(() => stages.Send(rec, StageRaceParam(r)));
		if (b.MakeCurrent) SelectRace(race);
		return Full(stages.Store.Get(rec.Id));
	}

	void SelectRace(Race race) {
		Race current = RaceManager.CurrentRace;
		// Selection is refused only when a different race is current and is running or in its
		// pre-start delay. The race has already been sent by then, so the 409 leaves it sent but
		// unselected.
		if (current != null && current != race && (current.Running || RaceManager.PreRaceStartDelay))
			throw ApiException.Conflict("the race was sent, but another race is running so it wasn't selected");
		RaceManager.SetRace(race);
	}

	object SyncStage(ApiRequest r) {
		StageRecord rec = StageRef(r);
		Dictionary<string, StageService.TimingOutcome> outcomes = stages.Sync(rec);
		// The record is re-read because `Sync` may have replaced it.
		rec = stages.Store.Get(rec.Id);
		Dictionary<string, string> problems = new Dictionary<string, string>();
		// For races that timing blocked or failed, `ApplyFromTiming` is run again to collect a
		// problem text for each one. Applied and Updated outcomes are listed as applied, and any
		// other outcome appears in neither list.
		foreach (string id in outcomes.Where(o => o.Value is StageService.TimingOutcome.Blocked or StageService.TimingOutcome.Failed).Select(o => o.Key)) {
			stages.ApplyFromTiming(rec, id, out string problem);
			problems[id] = problem;
		}
		return new StageSyncDto {
			Applied = outcomes.Where(o => o.Value is StageService.TimingOutcome.Applied or StageService.TimingOutcome.Updated).Select(o => o.Key).ToList(),
			Problems = problems,
			Stage = Full(rec)
		};
	}

	object StageRaceResult(ApiRequest r) {
		StageRecord rec = StageRef(r);
		string stageRace = StageRaceParam(r);
		StageRaceResultRequest body = r.BodyAs<StageRaceResultRequest>();
		if (body.Placement == null || body.Placement.Count == 0) throw ApiException.BadRequest("placement is required");
		// Every placement entry is resolved before anything is recorded, so one unknown pilot
		// fails the request with 400 and records nothing.
		List<string> placement = body.Placement.Select(x => StagePilotId(rec, x)).ToList();
		EngineCall(() => {
			// The result is locked unless the body explicitly sends `lock: false`.
			stages.RecordResult(rec, stageRace, placement, body.Lock ?? true);
			return true;
		});
		Log("stage " + rec.Name + " race " + stageRace + " result entered");
		return Full(stages.Store.Get(rec.Id));
	}

	object StageRaceReset(ApiRequest r) {
		StageRecord rec = StageRef(r);
		string stageRace = StageRaceParam(r);
		EngineCall(() => {
			stages.ResetResult(rec, stageRace);
			return true;
		});
		Log("stage " + rec.Name + " race " + stageRace + " reset");
		return Full(stages.Store.Get(rec.Id));
	}

	object StageRaceLock(ApiRequest r) {
		StageRecord rec = StageRef(r);
		StageRaceLockRequest body = r.BodyAs<StageRaceLockRequest>();
		if (!body.Locked.HasValue) throw ApiException.BadRequest("locked is required");
		EngineCall(() => {
			stages.Lock(rec, StageRaceParam(r), body.Locked.Value);
			return true;
		});
		// The record is re-read after locking so that `AutoResults` and the lock state are
		// current. Unlocking with auto results on re-applies the timing result straight away, and
		// its problem text is dropped.
		rec = stages.Store.Get(rec.Id);
		if (!body.Locked.Value && rec.AutoResults) stages.ApplyFromTiming(rec, StageRaceParam(r), out _);
		return Full(stages.Store.Get(rec.Id));
	}

	/// <summary>A stage pilot by ID or name, for a placement.</summary>
	string StagePilotId(StageRecord rec, string reference) {
		if (string.IsNullOrWhiteSpace(reference)) throw ApiException.BadRequest("empty pilot in placement");
		string s = reference.Trim();
		// A case-insensitive ID match wins over names, so a name equal to another pilot's ID
		// resolves to that ID. For names, the first matching pilot in stage order is returned.
		string byId = rec.Pilots.FirstOrDefault(p => string.Equals(p, s, StringComparison.OrdinalIgnoreCase));
		if (byId != null) return byId;
		string byName = rec.Pilots.FirstOrDefault(p => string.Equals(stages.PilotName(rec, p), s, StringComparison.OrdinalIgnoreCase));
		if (byName != null) return byName;
		throw ApiException.BadRequest("'" + reference + "' isn't in this stage");
	}

	StageSummaryDto Summary(StageRecord rec, BracketEngine.IRaceFormat f) => Fill(new StageSummaryDto(), rec, f);

	T Fill<T>(T dto, StageRecord rec, BracketEngine.IRaceFormat f) where T : StageSummaryDto {
		// Void races are left out of the counts: 7 views with 1 void give RaceCount 6. `Full`
		// still lists void races.
		List<BracketEngine.RaceView> races = StageService.Views(f).Where(x => !x.IsVoid).ToList();
		string champion = f.Champion();
		dto.Id = rec.Id;
		dto.Name = rec.Name;
		dto.Format = rec.Format;
		// The display name falls back to the format kind when no entry in `StageFormats` matches.
		dto.FormatName = StageFormats.FirstOrDefault(x => x.Kind == rec.Format)?.Name ?? rec.Format;
		dto.PilotCount = rec.Pilots.Count;
		dto.RaceCount = races.Count;
		dto.RacesDone = races.Count(x => x.IsComplete);
		// An empty champion is reported as null rather than as a looked-up name.
		dto.Champion = string.IsNullOrEmpty(champion) ? null : stages.PilotName(rec, champion);
		dto.IsComplete = f.IsComplete();
		dto.Updated = rec.Updated;
		return dto;
	}

	StageDto Full(StageRecord rec) {
		BracketEngine.IRaceFormat f = stages.Format(rec);
		// A seed is the 1-based position in `rec.Pilots`: for [a, b, c], a is 1 and c is 3.
		Dictionary<string, int> seed = rec.Pilots.Select((p, i) => (p, i)).ToDictionary(x => x.p, x => x.i + 1);
		Func<string, string> name = id => stages.PilotName(rec, id);
		StageDto dto = Fill(new StageDto(), rec, f);
		dto.Setup = rec.Setup;
		dto.SeatChannels = rec.SeatChannels;
		dto.AutoResults = rec.AutoResults;
		dto.AutoSend = rec.AutoSend;
		dto.Layout = f.LayoutKind;
		dto.Pilots = rec.Pilots.Select(p => new StagePilotDto { PilotId = p, Name = name(p), Seed = seed[p] }).ToList();
		Dictionary<string, string> waiting = StageService.WaitingOn(f);
		dto.Races = StageService.Views(f).Select(rv => StageRace(rec, f, rv, seed, name, waiting)).ToList();
		dto.Standings = BracketEngine.RaceFormats.FinalOrdering(f, seed).Select(s => new StageStandingDto {
			Rank = s.Rank, PilotId = s.Pilot, Name = name(s.Pilot), Detail = Terms.Trackside(s.Detail), Tied = s.Tied
		}).ToList();
		dto.Diagrams = StageDiagrams.Build(f, name);
		return dto;
	}

	StageRaceDto StageRace(StageRecord rec, BracketEngine.IRaceFormat f, BracketEngine.RaceView rv, Dictionary<string, int> seed,
			Func<string, string> name, Dictionary<string, string> waiting) {
		Race race = stages.LinkedRace(rec, rv.Id);
		Dictionary<string, string> channels = new Dictionary<string, string>();
		if (race != null) {
			// Channels are keyed by the pilot ID string so that they match the stage's pilot IDs
			// in the line-up below.
			foreach (RacePilotChannel pc in race.PilotChannelsSafe) {
				if (pc.Pilot != null && pc.Channel != null) channels[pc.Pilot.ID.ToString()] = pc.Channel.GetBandChannelText();
			}
		}
		List<string> pilots = rv.Pilots;
		string state, note = null;
		// The first matching case sets the state. For example, a linked race that ended in timing
		// but isn't complete in the bracket is "flown", with a note that depends on whether the
		// stage race is manually locked.
		if (rv.IsVoid) state = "void";
		else if (rv.IsComplete) state = "finished";
		else if (race != null && race.Running) state = "running";
		else if (race != null && race.Ended) {
			state = "flown";
			note = rec.Locked.Contains(rv.Id)
					? "result locked — unlock it to take FPVTrackside's result"
					: "finished in FPVTrackside but the result wasn't applied — use Sync to see why";
		} else if (race != null) state = "sent";
		else if (rv.Locked) {
			state = "waiting";
			note = Terms.Trackside(rv.LockedReason);
		} else if (pilots.Count == 0) {
			state = "waiting";
			note = "line-up not known yet";
		} else if (waiting.ContainsKey(rv.Id)) {
			state = "waiting";
			note = "waiting on " + waiting[rv.Id] + " for the rest of the line-up";
		} else state = "ready";
		// `editReason` is shown only when a completed race can't be edited and no state note is
		// already set.
		bool canEdit = f.CanEditRace(rv.Id, out string editReason);
		return new StageRaceDto {
			Id = rv.Id,
			Round = rv.Round,
			Group = Terms.Trackside(rv.GroupLabel),
			Bracket = StageService.TracksideBracket(rv).ToString(),
			Title = Terms.Trackside(rv.Title),
			State = state,
			Note = note ?? (rv.IsComplete && !canEdit ? Terms.Trackside(editReason) : null),
			Pilots = pilots.Select(p => new StagePilotDto {
				PilotId = p,
				Name = name(p),
				Seed = seed.TryGetValue(p, out int s) ? s : 0,
				Channel = channels.TryGetValue(p, out string c) ? c : null
			}).ToList(),
			Winners = rv.Winners.Select(name).ToList(),
			Losers = rv.Losers.Select(name).ToList(),
			ExpectedWinners = rv.ExpectedWinners,
			CanEdit = rv.IsComplete & canEdit,
			ManualLock = rec.Locked.Contains(rv.Id),
			FpvRaceId = race?.ID,
			FpvRaceName = race?.RaceName
		};
	}

	void RegisterSync() {
		// Routes are declared with a group, title, DTO types and handler. The examples at the end
		// are keyed by "METHOD path" to match them.
		Get("meeting", "Meeting sync", "The whole meeting in one read", typeof(MeetingDto), Meeting,
				"Event, channels, pilots, rounds and every race with its line-up, laps and results, plus the selected race. " +
				"`?laps=false` leaves laps and results out. Everything carries its externalId, so a caller can match it to its own records.",
				query: ["laps"]);

		Write("POST", "meeting/sync", "Meeting sync", "Create or update the meeting from a plan",
				typeof(MeetingPlanRequest), typeof(MeetingSyncResultDto), Sync,
				description: "Idempotent: send the same plan again and nothing changes. Pilots, rounds and races are matched by " +
						"`externalId` (a pilot also by name, which then takes the externalId). Missing ones are created, changed ones " +
						"updated. A race that has started or finished is never touched — it is reported as `locked`. " +
						"With `removeMissing: true`, races that have an externalId, haven't been run and aren't in the plan are deleted. " +
						"With `dryRun: true` nothing changes and the result says what would.");

		Write("PATCH", "races/{raceId}", "Races", "Change a race's external ID or target laps",
				typeof(RacePatchRequest), typeof(RaceDto), PatchRace);

		Write("PUT", "event/channels", "Event", "Set the event's channels", typeof(ChannelsRequest), typeof(EventDto), SetChannels,
				description: "Labels (`R1`), frequencies (`5658`) or IDs, in the order to use. " +
						"FPVTrackside reloads the event to apply new channels, so the API is unavailable for a few seconds afterwards. " +
						"Refused (409) while a race is running.");

		Examples(new Dictionary<string, string> {
			["POST meeting/sync"] = """
			{
			  "pilots": [
			    { "externalId": 101, "name": "Rotorhawk", "channel": "R1" },
			    { "externalId": 102, "name": "zipline", "channel": "R3" }
			  ],
			  "rounds": [
			    {
			      "externalId": 9001,
			      "eventType": "Race",
			      "name": "Winners Round 1",
			      "races": [
			        { "externalId": 5001, "pilots": [ { "pilot": "ext:101", "channel": "R1" }, { "pilot": "ext:102", "channel": "R3" } ] }
			      ]
			    }
			  ],
			  "removeMissing": false,
			  "dryRun": true
			}
			""",
			["PATCH races/{raceId}"] = """{ "externalId": 5001 }""",
			["PUT event/channels"] = """{ "channels": ["R1", "R3", "R6", "R8"] }"""
		});
	}

	static int? ExternalIdFilter(ApiRequest r) {
		string s = r.Query["externalId"];
		// An absent or empty value means no filter, while a non-numeric value is a 400.
		if (string.IsNullOrEmpty(s)) return null;
		if (!int.TryParse(s, out int v)) throw ApiException.BadRequest("externalId must be a number");
		return v;
	}

	/// <summary>Rename and/or stamp a round.</summary>
	void ApplyRound(Round round, string name, int? externalId) {
		// The round is renamed only when the trimmed name differs from the current one, with a
		// null current name treated as empty.
		if (name != null && name.Trim() != (round.Name ?? "")) eventManager.RoundManager.RenameRound(round, name.Trim());
		if (externalId.HasValue && round.ExternalID != externalId.Value) {
			round.ExternalID = externalId.Value;
			using IDatabase db = DatabaseFactory.Open(eventManager.EventId);
			db.Update(round);
		}
	}

	/// <summary>Stamp a race and/or change its target laps.</summary>
	void ApplyRace(Race race, int? externalId, int? targetLaps) {
		// The range is checked before any change, so 0 and 1000 pass and a null target skips the
		// check.
		if (targetLaps is < 0 or > 1000) throw ApiException.BadRequest("targetLaps must be 0-1000");
		bool changed = false;
		if (externalId.HasValue && race.ExternalID != externalId.Value) {
			race.ExternalID = externalId.Value;
			changed = true;
		}
		if (targetLaps.HasValue && race.TargetLaps != targetLaps.Value) {
			race.TargetLaps = targetLaps.Value;
			changed = true;
		}
		// The database is written only when at least one field actually changed.
		if (changed) {
			using IDatabase db = DatabaseFactory.Open(eventManager.EventId);
			db.Update(race);
		}
	}

	object PatchRace(ApiRequest r) {
		Race race = RaceRef(r);
		RacePatchRequest b = r.BodyAs<RacePatchRequest>();
		// The uniqueness check is skipped for a null or 0 externalId and compares only valid races
		// other than this one. Only a target-laps change is blocked while the race runs, so an
		// externalId alone can still be set.
		if (b.ExternalId is not null and not 0 && RaceManager.Races.Any(x => x != race && x.Valid && x.ExternalID == b.ExternalId.Value))
			throw ApiException.Conflict("another race has externalId " + b.ExternalId);
		if (b.TargetLaps != null) NotWhileRunning(race);
		ApplyRace(race, b.ExternalId, b.TargetLaps);
		Log("race changed " + race.RaceName);
		return ToDto(race);
	}
}
