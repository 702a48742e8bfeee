/*
 * Serves the HTTP API's lap editing, detection validity, race selection and start/stop control,
 * turns race data into response objects, and registers the stage routes. Lap and detection
 * handlers find their race and pilot, check the request, call RaceManager to change timing, and
 * return the pilot's lap list as it now stands. Every race-control handler calls
 * RequireRaceControl before anything else, so a null raceControl field blocks them all with 403.
 * Each of those handlers ends by returning the RaceControlState snapshot. Detection and lap lists
 * are copied while holding the list's lock, and all filtering and mapping runs on the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BracketEngine;
using RaceLib;
using Melraren.Seeder;
using Race = RaceLib.Race;
using StageRecord = Melraren.Seeder.StageRecord;

namespace Melraren.Api
{
    /// <summary>
    /// The REST API.
    /// </summary>
    public partial class RestApi : IDisposable
    {
        /// <summary>
        /// Adds one lap for a pilot at a moment given in exactly one of three ways: an absolute
        /// time, milliseconds since race start, or an offset after an earlier detection of the same
        /// pilot.
        /// </summary>
        private object AddLap(ApiRequest r)
        {
            var race = RaceRef(r);
            var body = r.BodyAs<LapCreateRequest>();
            var pilot = RacePilot(race, body.Pilot);

            // Counts how many of the three sources are present and accepts only a count of exactly
            // one. For example, sending both time and raceTimeMs gives 2 and is rejected. offsetMs
            // is not counted here; the anchor branch checks it separately.
            if ((body.Time != null ? 1 : 0) + (body.RaceTimeMs != null ? 1 : 0) + (body.AnchorDetectionId != null ? 1 : 0) != 1)
            {
                throw ApiException.BadRequest("give exactly one of time, raceTimeMs, or anchorDetectionId + offsetMs");
            }

            DateTime when;
            if (body.Time != null)
            {
                // UTC input is converted to local time. Local and Unspecified values are used as
                // given.
                when = body.Time.Value.Kind == DateTimeKind.Utc ? body.Time.Value.ToLocalTime() : body.Time.Value;
            }
            else if (body.RaceTimeMs != null)
            {
                if (!race.Started) throw ApiException.Conflict("the race hasn't started, so raceTimeMs has nothing to count from");
                // The upper bound of 86,400,000 ms is 24 hours. For example, raceTimeMs 65000
                // becomes race.Start plus 65 seconds.
                if (body.RaceTimeMs < 0 || body.RaceTimeMs > 86_400_000) throw ApiException.BadRequest("raceTimeMs must be 0-86400000");
                when = race.Start.AddMilliseconds(body.RaceTimeMs.Value);
            }
            else
            {
                // The pattern rejects a missing, zero or negative offset, and anything above
                // 600,000 ms (10 minutes).
                if (body.OffsetMs is null or <= 0 or > 600_000) throw ApiException.BadRequest("offsetMs must be 1-600000");
                var anchor = DetectionsOf(race).FirstOrDefault(d => d.ID == body.AnchorDetectionId!.Value);
                // The anchor must be a detection in this race that belongs to the same pilot
                // object. Both a missing anchor and one for another pilot give the same 404.
                if (anchor == null || anchor.Pilot != pilot) throw ApiException.NotFound("anchor detection for that pilot");
                // For example, an anchor at 12:00:10.000 with offsetMs 1500 gives a lap time of
                // 12:00:11.500.
                when = anchor.Time.AddMilliseconds(body.OffsetMs.Value);
            }

            // Only applies once the race has started, and allows a lap up to 5 minutes before the
            // start. A raceTimeMs value can never reach this limit because it is at least 0.
            // Before the start, no lower bound is checked.
            if (race.Started && when < race.Start.AddMinutes(-5))
            {
                throw ApiException.BadRequest("that time is before the race started");
            }

            // Passes a one-element array. The returned detections are reported as Created, and
            // Laps holds the pilot's complete lap list after the addition.
            var created = RaceManager.AddLapsToRace(race, pilot, new[] { when });
            Log($"lap added {pilot.Name} {race.RaceName} {when:HH:mm:ss.fff}");
            return new PilotLapsDto
            {
                RaceId = race.ID,
                PilotId = pilot.ID,
                Created = created.Select(d => ToDto(race, d)).ToList(),
                Laps = Laps(race, pilot),
            };
        }

        /// <summary>
        /// Marks one detection valid or invalid and returns the lap list of the pilot it belongs
        /// to.
        /// </summary>
        private object PatchDetection(ApiRequest r)
        {
            var race = RaceRef(r);
            var detectionId = r.GuidParam("detectionId");
            // Looks the ID up in a snapshot of this race's detections, so an ID from another race
            // gives a 404.
            var detection = DetectionsOf(race).FirstOrDefault(d => d.ID == detectionId);
            if (detection == null) throw ApiException.NotFound("detection");

            var body = r.BodyAs<DetectionPatchRequest>();
            if (body.Valid == null) throw ApiException.BadRequest("valid is required");

            // ManualOverride is the default when validityType is empty. Enum.TryParse ignores
            // case, and Auto is refused even when it parses.
            var validity = Detection.ValidityTypes.ManualOverride;
            if (!string.IsNullOrEmpty(body.ValidityType)
                    && (!Enum.TryParse(body.ValidityType, true, out validity)
                        || validity == Detection.ValidityTypes.Auto))
            {
                throw ApiException.BadRequest($"validityType must be {Detection.ValidityTypes.ManualOverride} or {Detection.ValidityTypes.Marshall}");
            }

            // Changes and refreshes pilot records only when the requested validity differs from
            // the current one. A request that changes nothing still logs and returns the laps.
            if (detection.Valid != body.Valid.Value)
            {
                RaceManager.SetDetectionValidity(race, detection, body.Valid.Value, validity);
                // Runs after the validity change so the pilot's records are recomputed from the
                // updated detection.
                RaceManager.RefreshPilotRecords(race, detection.Pilot);
            }

            Log($"detection {(body.Valid.Value ? "validated " : "invalidated ")}{detection.Pilot?.Name} {race.RaceName}");
            return new PilotLapsDto
            {
                RaceId = race.ID,
                PilotId = detection.Pilot?.ID ?? Guid.Empty,
                Created = [],
                Laps = Laps(race, detection.Pilot),
            };
        }

        /// <summary>
        /// Invalidates and/or adds several detections for one pilot in a single RaceManager call.
        /// The number of laps added is worked out from detection counts before and after the call.
        /// </summary>
        private object LapCorrection(ApiRequest r)
        {
            var race = RaceRef(r);
            var body = r.BodyAs<LapCorrectionRequest>();
            if (body.PilotId == Guid.Empty) throw ApiException.BadRequest("pilotId is required");

            var invalidate = body.Invalidate ?? [];
            // Each add entry becomes a pair of anchor detection ID and offset in milliseconds. The
            // list is built up front so its Count can be checked below.
            var add = (body.Add ?? []).Select(a => new KeyValuePair<Guid, long>(a.AnchorDetectionId, a.OffsetMs)).ToList();
            if (invalidate.Count == 0 && add.Count == 0)
            {
                throw ApiException.BadRequest("nothing to change: give invalidate and/or add");
            }

            // Counts this pilot's detections before the change. For example, 5 before and 7 after
            // gives Added = 2.
            var before = DetectionsOf(race).Count(d => d.Pilot != null && d.Pilot.ID == body.PilotId);
            // A failed correction turns its error text into a 400. Nothing after this line runs in
            // that case.
            if (!RaceManager.ApplyLapCorrection(race.ID, body.PilotId, invalidate, add, out var error))
            {
                throw ApiException.BadRequest(error!);
            }

            // The pilot can be null if no pilot in race.Pilots has that ID.
            var pilot = race.Pilots.FirstOrDefault(p => p != null && p.ID == body.PilotId);
            var after = DetectionsOf(race).Count(d => d.Pilot != null && d.Pilot.ID == body.PilotId);
            Log($"lap correction {pilot?.Name} {race.RaceName}");
            return new LapCorrectionResultDto
            {
                Ok = true,
                Error = "",
                Invalidated = invalidate.Count,
                Added = after - before,
                Laps = Laps(race, pilot),
            };
        }

        /// <summary>
        /// Builds the race-control status. The pre-start delay takes precedence over Running, and
        /// Running over Ended. A selected race in none of these states is "ready".
        /// </summary>
        private RaceControlDto RaceControlState()
        {
            var current = RaceManager.CurrentRace;
            string state = "none";
            if (current != null)
            {
                if (RaceManager.PreRaceStartDelay) state = "starting";
                else if (current.Running) state = "running";
                else if (current.Ended) state = "finished";
                else state = "ready";
            }

            // With a selected race, the next race is the one after it. Without one, RaceManager
            // picks the next race by the flags passed here.
            var next = current != null
                ? RaceManager.GetNextRace(current)
                : RaceManager.GetNextRace(true, true);

            return new RaceControlDto
            {
                State = state,
                CanStart = state == "ready" && RaceManager.CanRunRace,
                RaceControlEnabled = raceControl != null,
                ElapsedSeconds = state == "running" ? Math.Round(RaceManager.ElapsedTime.TotalSeconds, 3) : 0,
                CurrentRace = current != null ? ToSummary(current) : null,
                NextRace = next != null ? ToSummary(next) : null,
            };
        }

        /// <summary>
        /// Gate for every race-control endpoint. It raises a 403 with its own error code when race
        /// control is off.
        /// </summary>
        private void RequireRaceControl()
        {
            if (raceControl == null) throw new ApiException(403, "race_control_disabled", "race control over HTTP is switched off in FPVTrackside's settings");
        }

        /// <summary>
        /// Selects a race by ID, or clears the selection when raceId is null. Both are refused
        /// while the current race is running or in its pre-start delay.
        /// </summary>
        private object SetCurrentRace(ApiRequest r)
        {
            RequireRaceControl();
            var body = r.BodyAs<CurrentRaceRequest>();

            var current = RaceManager.CurrentRace;
            if (current != null && (current.Running || RaceManager.PreRaceStartDelay))
            {
                throw ApiException.Conflict("the selected race is running");
            }

            if (body.RaceId == null)
            {
                RaceManager.ClearRace();
                return RaceControlState();
            }

            var race = RaceManager.GetRaceByRaceId(body.RaceId.Value);
            // A race that exists but is not Valid gets the same 404 as an unknown ID.
            if (race == null || !race.Valid) throw ApiException.NotFound("race");

            if (!RaceManager.SetRace(race))
            {
                throw ApiException.Conflict("FPVTrackside refused to select the race");
            }

            Log($"race selected {race.RaceName}");
            return RaceControlState();
        }

        /// <summary>
        /// Moves the selection one race forward or back. It takes no request body and has the same
        /// running check as SetCurrentRace.
        /// </summary>
        private object Step(bool forward)
        {
            RequireRaceControl();

            var current = RaceManager.CurrentRace;
            if (current != null && (current.Running || RaceManager.PreRaceStartDelay))
            {
                throw ApiException.Conflict("the selected race is running");
            }

            // Forward stepping calls GetNextRace with both flags false, which differs from the
            // call RaceControlState uses to report the next race.
            var target = forward ? RaceManager.GetNextRace(false, false) : RaceManager.GetPrevRace();
            if (target == null)
            {
                throw ApiException.Conflict(forward ? "there is no next race" : "there is no previous race");
            }

            if (!RaceManager.SetRace(target))
            {
                throw ApiException.Conflict("FPVTrackside refused to select the race");
            }
            return RaceControlState();
        }

        /// <summary>
        /// Starts the selected race. It is refused when nothing is selected, when the race is
        /// already running or counting down, or when it has already ended.
        /// </summary>
        private object StartRace(ApiRequest r)
        {
            RequireRaceControl();

            var race = RaceManager.CurrentRace;
            if (race == null) throw ApiException.Conflict("no race is selected");
            if (race.Running || RaceManager.PreRaceStartDelay) throw ApiException.Conflict("the race is already running");
            if (race.Ended) throw ApiException.Conflict("the selected race has already been run; reset it first");

            // The body is read only here. When VideoCheck is set but app is null, the race is
            // started through raceControl instead. The video-check path reports no success or
            // failure.
            if (r.BodyAs<StartRaceRequest>().VideoCheck && app != null)
            {
                app.StartRaceWithVideoCheck();
            }
            else if (!raceControl.StartRace())
            {
                throw ApiException.Conflict("FPVTrackside refused to start the race");
            }

            Log($"race started {race.RaceName}");
            return RaceControlState();
        }

        /// <summary>
        /// Without app, ending the race goes through RaceAction, whose false result becomes a 409.
        /// With app, the running or pre-start check is done here and app.StopRace is called. Only
        /// the app path logs.
        /// </summary>
        private object StopRace(ApiRequest r)
        {
            RequireRaceControl();

            if (app == null) return RaceAction(() => RaceManager.EndRace(), "no race is running");

            if (!RaceManager.RaceRunning && !RaceManager.PreRaceStartDelay) throw ApiException.Conflict("no race is running");
            app.StopRace();
            Log("race stopped");
            return RaceControlState();
        }

        /// <summary>
        /// Runs an action that reports success as a bool, turns false into a 409 with the given
        /// message, and returns the control state.
        /// </summary>
        private object RaceAction(Func<bool> action, string refused)
        {
            RequireRaceControl();
            if (!action()) throw ApiException.Conflict(refused);
            return RaceControlState();
        }

        private void Log(string what)
        {
            // Every entry is prefixed with "API " in the HTTP log.
            Tools.Logger.HTTP.Log(this, $"API {what}");
        }

        /// <summary>
        /// Running is checked before Ended, so a race flagged as both reports "running".
        /// </summary>
        public static string RaceState(Race race)
        {
            if (race.Running) return "running";
            if (race.Ended) return "finished";
            return "pending";
        }

        /// <summary>
        /// Maps an unset DateTime (default, DateTime.MinValue) to null, so a race without a start
        /// or end serialises as null.
        /// </summary>
        private static DateTime? Time(DateTime t) => t == default ? null : t;

        public static ChannelDto? ToDto(Channel? c)
        {
            if (c == null) return null;
            return new ChannelDto
            {
                Id = c.ID,
                Label = c.GetBandChannelText(),
                Band = c.Band.ToString(),
                Number = c.Number,
                Frequency = c.Frequency,
            };
        }

        /// <summary>
        /// Durations are sent as seconds. A null channel list becomes an empty list.
        /// </summary>
        private EventDto ToDto(Event ev)
        {
            return new EventDto
            {
                Id = ev.ID,
                Name = ev.Name,
                EventType = ev.EventType.ToString(),
                Laps = ev.Laps,
                PbLaps = ev.PBLaps,
                RaceLengthSeconds = ev.RaceLength.TotalSeconds,
                MinLapTimeSeconds = ev.MinLapTime.TotalSeconds,
                PackLimit = ev.PackLimit,
                PrimaryTimingSystemLocation = ev.PrimaryTimingSystemLocation.ToString(),
                RulesLocked = ev.RulesLocked,
                Start = ev.Start,
                Channels = (ev.Channels ?? []).Select(ToDto).ToList(),
                PilotCount = ev.Pilots.Count(),
            };
        }

        /// <summary>
        /// The channel comes from the event manager's assignment for the pilot, and is null when
        /// GetChannel returns null.
        /// </summary>
        private PilotDto ToDto(Pilot p)
        {
            return new PilotDto
            {
                Id = p.ID,
                Name = p.Name,
                FirstName = p.FirstName,
                LastName = p.LastName,
                DiscordId = p.DiscordID,
                Aircraft = p.Aircraft,
                CatchPhrase = p.CatchPhrase,
                PracticePilot = p.PracticePilot,
                VelocidroneUid = p.VelocidroneUID,
                ExternalId = p.ExternalID,
                Channel = ToDto(eventManager.GetChannel(p)),
            };
        }

        /// <summary>
        /// RaceCount is the length of RaceManager's race array for the round.
        /// </summary>
        private RoundDto ToDto(Round round)
        {
            return new RoundDto
            {
                Id = round.ID,
                Number = round.RoundNumber,
                Name = round.Name,
                EventType = round.EventType.ToString(),
                Order = round.Order,
                Stage = round.Stage?.Name,
                ExternalId = round.ExternalID,
                RaceCount = RaceManager.GetRaces(round).Length,
            };
        }

        /// <summary>
        /// Fills the summary fields shared by RaceSummaryDto and RaceDto, and returns the same
        /// instance so it can be used inline. A race without a round gets Guid.Empty as RoundId.
        /// </summary>
        private T Fill<T>(T dto, Race race) where T : RaceSummaryDto
        {
            dto.Id = race.ID;
            dto.RoundId = race.Round?.ID ?? Guid.Empty;
            dto.RoundNumber = race.RoundNumber;
            dto.RaceNumber = race.RaceNumber;
            dto.Name = race.RaceName;
            dto.EventType = race.Type.ToString();
            dto.State = RaceState(race);
            // Compares references with RaceManager's current race.
            dto.IsCurrent = race == RaceManager.CurrentRace;
            dto.Start = Time(race.Start);
            dto.End = Time(race.End);
            dto.TargetLaps = race.TargetLaps;
            dto.Bracket = race.Bracket.ToString();
            dto.ExternalId = race.ExternalID;

            // Seats with no pilot are left out of the list.
            dto.Pilots = race.PilotChannelsSafe
                .Where(pc => pc.Pilot != null)
                .Select(pc => new RacePilotDto
                {
                    PilotId = pc.Pilot!.ID,
                    Name = pc.Pilot.Name,
                    Channel = ToDto(pc.Channel),
                })
                .ToList();
            return dto;
        }

        private RaceSummaryDto ToSummary(Race race) => Fill(new RaceSummaryDto(), race);

        /// <summary>
        /// The full race DTO adds every pilot's laps (pilot null) and the ordered results to the
        /// summary fields.
        /// </summary>
        private RaceDto ToDto(Race race)
        {
            var dto = Fill(new RaceDto(), race);
            dto.Laps = Laps(race, null);
            dto.Results = Results(race);
            return dto;
        }

        private static Detection[] DetectionsOf(Race race)
        {
            // Copies the detections while holding the list's lock, so callers filter and sort a
            // snapshot without holding the lock.
            lock (race.Detections) return race.Detections.ToArray();
        }

        /// <summary>
        /// Lists laps for one pilot, or for all pilots when pilot is null, ordered by end time.
        /// Laps without a detection are skipped, because DetectionId and Valid come from it.
        /// </summary>
        private List<LapDto> Laps(Race race, Pilot? pilot)
        {
            Lap[] laps;
            lock (race.Laps)
            {
                laps = race.Laps.Where(l => l.Detection != null && (pilot == null || l.Pilot == pilot)).ToArray();
            }

            return laps.OrderBy(l => l.End).Select(l => new LapDto
            {
                Id = l.ID,
                DetectionId = l.Detection!.ID,
                PilotId = l.Pilot?.ID ?? Guid.Empty,
                Number = l.Number,
                Valid = l.Detection.Valid,
                Start = l.Start,
                End = l.End,
                LengthSeconds = Math.Round(l.Length.TotalSeconds, 3),
                RaceTimeSeconds = race.Started ? Math.Round((l.End - race.Start).TotalSeconds, 3) : 0,
            }).ToList();
        }

        private DetectionDto ToDto(Race race, Detection d)
        {
            return new DetectionDto
            {
                Id = d.ID,
                PilotId = d.Pilot?.ID ?? Guid.Empty,
                Time = d.Time,
                RaceTimeMs = race.Started ? (long)Math.Round((d.Time - race.Start).TotalMilliseconds) : 0,
                IsLapEnd = d.IsLapEnd,
                TimingSystemIndex = d.TimingSystemIndex,
                TimingSystemType = d.TimingSystemType.ToString(),
                LapNumber = d.LapNumber,
                Valid = d.Valid,
                ValidityType = d.ValidityType.ToString(),
                Peak = d.Peak,
            };
        }

        /// <summary>
        /// Detections of one pilot, or of all pilots when null, in time order.
        /// </summary>
        private List<DetectionDto> Detections(Race race, Pilot? pilot)
        {
            return DetectionsOf(race).Where(d => pilot == null || d.Pilot == pilot)
                .OrderBy(d => d.Time).Select(d => ToDto(race, d)).ToList();
        }

        /// <summary>
        /// Keeps the order given by the result manager and drops results with no pilot. The time is
        /// rounded to milliseconds.
        /// </summary>
        private List<ResultDto> Results(Race race)
        {
            return eventManager.ResultManager.GetOrderedResults(race)
                .Where(x => x.Pilot != null)
                .Select(x => new ResultDto
                {
                    PilotId = x.Pilot!.ID,
                    Name = x.Pilot.Name,
                    Position = x.Position,
                    Points = x.Points,
                    LapsFinished = x.LapsFinished,
                    TimeSeconds = Math.Round(x.Time.TotalSeconds, 3),
                    Dnf = x.DNF,
                }).ToList();
        }

        public StageService? Stages => stages;

        /// <summary>
        /// Registers the stage routes with their tag, summary, request and response types, and
        /// description text, then attaches example request bodies.
        /// </summary>
        private void RegisterStages()
        {
            Get("stages/formats", "Stages", "List the stage formats", typeof(StageFormatDto), r => StageFormats.ToList(), null, true);

            Get("stages/seeding", "Stages", "Qualifying order for seeding a stage",
                typeof(SeedDto), Seeding,
                "Each pilot's best consecutive laps (`?laps=`, default the event's PB laps) across the time-trial rounds (or `?round=` repeated), fastest first. Pilots without a time follow. `?pilots=all` includes pilots who didn't qualify.",
                true, "laps", "round", "pilots");

            // Each stored stage is summarised together with the format the stage service reports
            // for it.
            Get("stages", "Stages", "List stages", typeof(StageSummaryDto), r => stages.Store.All().Select(b => Summary(b, stages.Format(b))).Cast<object>().ToList(), null, true);

            Write("POST", "stages", "Stages", "Create a stage", typeof(StageCreateRequest), typeof(StageDto), CreateStage,
                "Generates the whole structure straight away. Pilots not in the event are added to it.", 201);

            Get("stages/{stageId}", "Stages", "Get a stage with its races, standings and diagram", typeof(StageDto), r => Full(StageRef(r)), null, false);

            Write("PATCH", "stages/{stageId}", "Stages", "Rename a stage or change its channels", typeof(StagePatchRequest), typeof(StageDto), PatchStage);
            Write("DELETE", "stages/{stageId}", "Stages", "Delete a stage", null, typeof(OkDto), DeleteStage,
                "Races already sent to FPVTrackside stay there.");

            Write("POST", "stages/{stageId}/send", "Stages", "Send every ready race to FPVTrackside",
                typeof(StageRaceSendRequest), typeof(StageSendDto), SendReady,
                "Creates an FPVTrackside race (in a round named after the stage) for every race whose line-up is known and that hasn't been flown, and refreshes the line-up of any already sent but not started.");

            Write("POST", "stages/{stageId}/sync", "Stages", "Pull results from FPVTrackside", null, typeof(StageSyncDto), SyncStage,
                "Applies the result of every sent race that has finished in FPVTrackside. This happens automatically as each race ends (unless autoResults is off); use it after switching that back on, or to see why a result didn't apply.");

            Write("POST", "stages/{stageId}/races/{stageRaceId}/send", "Stages", "Send one race to FPVTrackside",
                typeof(StageRaceSendRequest), typeof(StageDto), SendStageRace,
                "Creates the FPVTrackside race (or refreshes its line-up if it hasn't started). Pilots keep the channel they flew in their previous race when it's free.");

            Write("POST", "stages/{stageId}/races/{stageRaceId}/result", "Stages", "Enter a race's result by hand",
                typeof(StageRaceResultRequest), typeof(StageDto), StageRaceResult,
                "Records (or corrects) the finishing order and advances pilots. Correcting is refused (409) once a later race that received these pilots has been run. Locks the result against timing unless lock is false.");

            Write("POST", "stages/{stageId}/races/{stageRaceId}/reset", "Stages", "Clear a race's result", null, typeof(StageDto), StageRaceReset,
                "Un-runs the race and takes its pilots back out of later races. Refused (409) once a later race that received them has been run.");

            Write("POST", "stages/{stageId}/races/{stageRaceId}/lock", "Stages", "Lock or unlock a race's result against timing",
                typeof(StageRaceLockRequest), typeof(StageDto), StageRaceLock);

            // Keys are "METHOD path" and match the routes registered above.
            Examples(new Dictionary<string, string>
            {
                ["POST stages"] = """
                {
                  "name": "Open Class Finals",
                  "format": "elimination",
                  "setup": { "eliminationType": "double", "finalsFormat": "chase-the-ace", "pilotsPerRace": 4, "pilotsToAdvance": 2, "aceWinsRequired": 2 },
                  "pilots": ["{{pilot.name}}"],
                  "seatChannels": ["R1", "R3", "R5", "R7"]
                }
                """,
                ["PATCH stages/{stageId}"] = """{ "seatChannels": ["R1", "R3", "R5", "R7"], "autoResults": true, "autoSend": true }""",
                ["POST stages/{stageId}/races/{stageRaceId}/result"] = """{ "placement": ["{{pilot.name}}"], "lock": true }""",
                ["POST stages/{stageId}/races/{stageRaceId}/lock"] = """{ "locked": false }""",
                ["POST stages/{stageId}/send"] = """{ "makeCurrent": false }""",
                ["POST stages/{stageId}/races/{stageRaceId}/send"] = """{ "makeCurrent": true }""",
            });
        }

        /// <summary>
        /// Resolves the stageId path segment. A non-integer gives a 400, and an ID the store
        /// doesn't return gives a 404.
        /// </summary>
        StageRecord StageRef(ApiRequest r)
        {
            if (!int.TryParse(r.Param("stageId"), out var id)) throw ApiException.BadRequest("stageId must be a number");
            return stages.Store.Get(id) ?? throw ApiException.NotFound("stage");
        }

        /// <summary>
        /// The race ID is URL-unescaped. A missing parameter becomes an empty string.
        /// </summary>
        static string StageRaceParam(ApiRequest r) => Uri.UnescapeDataString(r.Param("stageRaceId") ?? "");

        /// <summary>
        /// Runs a bracket-engine call and turns a BracketException into a 409, with its message
        /// passed through Terms.Trackside. Other exceptions are passed on unchanged.
        /// </summary>
        static T EngineCall<T>(Func<T> f)
        {
            try { return f(); }
            catch (BracketException e) { throw ApiException.Conflict(Terms.Trackside(e.Message)); }
        }
    }
}
