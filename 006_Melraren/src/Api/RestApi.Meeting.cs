/*
 * Exposes three meeting handlers: one sets the event's channel set, one reads the whole working
 * state, and one reconciles pilots, rounds and races against a posted plan keyed by external ids.
 * Sync runs ValidatePlan first, which throws on a bad plan before anything is written. It then
 * syncs pilots, so that race seats can find them, and walks each round with its races. Last, it
 * can remove unrun races that are missing from the plan. Each step reports a SyncItemDto with an
 * action, and a dry run walks the same path but skips the writes. PlannedPilot predicts how seats
 * will resolve once pilots are synced, so lineups can be checked against pilots not yet created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaceLib;
using Timing;
using Tools;

namespace Melraren.Api
{
    public partial class RestApi : IDisposable
    {
        /// <summary>
        /// Set the event's channel set and restart so it takes effect. An unchanged set is left as it
        /// is, with no restart.
        /// </summary>
        private object SetChannels(ApiRequest r)
        {
            var body = r.BodyAs<ChannelsRequest>();
            // A missing or empty list is refused outright, so the event can never be left with no
            // channels.
            if (body.Channels == null || body.Channels.Count == 0) throw ApiException.BadRequest("'channels' needs at least one channel");
            // Checked before any channel is resolved or saved, so a refused request changes
            // nothing.
            if (RaceManager.RaceRunning) throw ApiException.Conflict("a race is running");   // don't restart mid-race

            var wanted = new List<Channel>();
            foreach (var spec in body.Channels)
            {
                // Resolved against the full catalogue rather than the event's current channels,
                // since the request is what defines the event's channels.
                var channel = ResolveChannel(spec, Channel.AllChannels);   // catalogue only — a pick needn't be configured yet
                if (channel == null) throw ApiException.BadRequest("unknown channel '" + spec + "'");
                // Duplicates are caught after resolution, so two different spellings of the same
                // channel are still rejected.
                if (wanted.Contains(channel)) throw ApiException.BadRequest(channel.GetBandChannelText() + " is listed twice");
                wanted.Add(channel);
            }

            var current = eventManager.Event;
            // SequenceEqual is order-sensitive: the same channels in a new order count as a change
            // and trigger a save and restart.
            if (current.Channels != null && current.Channels.SequenceEqual(wanted))
                return ToDto(current);                                         // already set — no restart
            // The new set is saved before the restart, so the restarted app reads it from the
            // database.
            using (var db = DatabaseFactory.Open(eventManager.EventId))
            {
                current.Channels = wanted.ToArray();
                db.Update(current);
            }
            Log("channels set " + string.Join(",", wanted.Select(c => c.GetBandChannelText())));
            // With no app the channels are still saved and returned, but nothing restarts.
            if (app != null) app.Restart();
            return ToDto(current);
        }

        /// <summary>The working state in one GET — pilots, rounds + races, and the race control flag.</summary>
        private object Meeting(ApiRequest r)
        {
            // Laps are included unless the query says exactly "false" in any case; an absent or
            // other value keeps them.
            bool laps = !string.Equals(r.Query["laps"], "false", StringComparison.OrdinalIgnoreCase);
            // Races with no round sort as order 0, ahead of rounds with a positive order. Within a
            // round they follow RaceOrder.
            var races = RaceManager.Races.Where(x => x.Valid).OrderBy(x => x.Round?.Order ?? 0).ThenBy(x => x.RaceOrder).ToList();
            return new MeetingDto
            {
                Event = ToDto(eventManager.Event),
                // the full configured set, not just who's seated
                Pilots = eventManager.Event.Pilots.OrderBy(p => p.Name).Select(ToDto).ToList(),
                Rounds = Rounds().Select(ToDto).ToList(),
                Races = races.Select(x => laps ? ToDto(x) : Fill(new RaceDto(), x)).ToList(),   // ?laps=false skips the lap query
                CurrentRaceId = RaceManager.CurrentRace?.ID,
                RaceControl = RaceControlState(),
            };
        }

        /// <summary>
        /// POST a meeting plan: reconcile the event's pilots, rounds and races to match, by ExternalId,
        /// so renaming or retiming the same ExternalId updates it in place.
        ///
        /// A race already run is never edited or removed. An existing round's type is never changed
        /// either; the response flags it as a warning instead. With removeMissing, unrun races that
        /// carry an ExternalId not in the plan are removed.
        /// </summary>
        private object Sync(ApiRequest r)
        {
            // The request body is read once; its DryRun flag is threaded through every sync step
            // below.
            var plan = r.BodyAs<MeetingPlanRequest>();
            bool dry = plan.DryRun;
            var result = new MeetingSyncResultDto
            {
                DryRun = dry,
                Pilots = new List<SyncItemDto>(),
                Rounds = new List<SyncItemDto>(),
                Races = new List<SyncItemDto>(),
            };
            // Validation runs before any pilot, round or race is touched, so a plan it rejects
            // leaves the event unchanged.
            ValidatePlan(plan);
            // Pilots are synced before rounds, so that race seats naming new plan pilots can be
            // resolved when races are seated.
            foreach (var pp in plan.Pilots ?? new List<PlanPilot>())
                result.Pilots.Add(SyncPilot(pp, dry));

            // Collects every race ExternalId in the plan, across all rounds, for the removeMissing
            // pass.
            var planned = new HashSet<int>();
            foreach (var pr in plan.Rounds ?? new List<PlanRound>())
            {
                var round = Rounds().FirstOrDefault(x => x.ExternalID == pr.ExternalId);
                string action = "unchanged";
                if (round == null)
                {
                    action = "created";
                    if (!dry)
                    {
                        // In a dry run no round is created, so round stays null here. SyncRace
                        // returns its dry-run report before it would use the round.
                        round = eventManager.RoundManager.CreateEmptyRound(ParseEventType(pr.EventType, eventManager.Event.EventType), null, null);
                        ApplyRound(round, pr.Name, pr.ExternalId);
                    }
                }
                else
                {
                    // The name is compared trimmed, and a null round name counts as empty. A null
                    // plan name leaves the name alone.
                    if (pr.Name != null && pr.Name.Trim() != (round.Name ?? ""))
                    {
                        action = "updated";
                        if (!dry) ApplyRound(round, pr.Name, null);
                    }
                    // A differing type only adds a warning; the round's action still reflects the
                    // name check alone.
                    if (pr.EventType != null && ParseEventType(pr.EventType, round.EventType) != round.EventType)
                        result.Warnings.Add("round " + pr.ExternalId + ": its race type can't be changed through sync (it is " + round.EventType + ")");
                }
                result.Rounds.Add(new SyncItemDto { ExternalId = pr.ExternalId, Id = round?.ID, Action = action });
                foreach (var race in pr.Races ?? new List<PlanRace>())
                {
                    planned.Add(race.ExternalId);
                    result.Races.Add(SyncRace(race, round, pr.ExternalId, dry));
                }
            }

            if (plan.RemoveMissing)
            {
                // Races without an ExternalId (zero) are never removed, so races made by hand
                // survive removeMissing. ToArray takes a snapshot, because RemoveRace changes the
                // collection being walked.
                foreach (var race in RaceManager.Races.Where(x => x.Valid && x.ExternalID != 0 && !planned.Contains(x.ExternalID)).ToArray())
                {
                    // Removal uses a narrower check than SyncRace: the current race during its
                    // pre-start delay is not treated as locked here.
                    if (race.Started || race.Ended || race.Running)
                    {
                        result.Races.Add(new SyncItemDto { ExternalId = race.ExternalID, Id = race.ID, Action = "locked", Message = "not in the plan but already run, so kept" });
                    }
                    else
                    {
                        if (!dry) RaceManager.RemoveRace(race, false);
                        result.Races.Add(new SyncItemDto { ExternalId = race.ExternalID, Id = race.ID, Action = "removed" });
                    }
                }
            }

            // Counts every item except "unchanged" and "locked", so conflicts and removals count
            // as changes. For example, two created pilots, one unchanged round and one locked race
            // give 2.
            result.Changed = result.Pilots.Concat(result.Rounds).Concat(result.Races).Count(x => x.Action != "unchanged" && x.Action != "locked");
            Log("meeting sync" + (dry ? " (dry run)" : "") + ": " + result.Changed + " changes");
            return result;
        }

        /// <summary>
        /// Throws on the first problem it finds. It checks in the same order Sync works: pilots
        /// first, so that race seats can refer to plan pilot ids.
        /// </summary>
        private void ValidatePlan(MeetingPlanRequest plan)
        {
            var pilotIds = new HashSet<int>();
            var pilotNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pilot in plan.Pilots ?? new List<PlanPilot>())
            {
                if (pilot == null || pilot.ExternalId == 0) throw ApiException.BadRequest("every pilot needs a non-zero externalId");
                if (string.IsNullOrWhiteSpace(pilot.Name)) throw ApiException.BadRequest("pilot " + pilot.ExternalId + " needs a name");
                if (!pilotIds.Add(pilot.ExternalId)) throw ApiException.BadRequest("pilot externalId " + pilot.ExternalId + " is listed twice");
                // Names are trimmed and compared case-insensitively, so " Ann" and "ann" in one
                // plan clash.
                if (!pilotNames.Add(pilot.Name.Trim())) throw ApiException.BadRequest("two pilots are named '" + pilot.Name.Trim() + "'");
                if (pilot.Channel != null && ChannelRef(pilot.Channel) == null) throw ApiException.BadRequest("pilot " + pilot.ExternalId + ": unknown channel '" + pilot.Channel + "'");
            }
            var roundIds = new HashSet<int>();
            var raceIds = new HashSet<int>();
            foreach (var round in plan.Rounds ?? new List<PlanRound>())
            {
                if (round == null || round.ExternalId == 0) throw ApiException.BadRequest("every round needs a non-zero externalId");
                if (!roundIds.Add(round.ExternalId)) throw ApiException.BadRequest("round externalId " + round.ExternalId + " is listed twice");
                // The parsed type is discarded; the call is made only for the exception it throws
                // on a bad type.
                ParseEventType(round.EventType, eventManager.Event.EventType);           // throws on a nonsense race type
                foreach (var race in round.Races ?? new List<PlanRace>())
                {
                    if (race == null || race.ExternalId == 0) throw ApiException.BadRequest("every race needs a non-zero externalId");
                    if (!raceIds.Add(race.ExternalId)) throw ApiException.BadRequest("race externalId " + race.ExternalId + " is listed twice");
                    // TargetLaps is optional; when given it must be within 0 to 1000, both ends
                    // included.
                    if (race.TargetLaps.HasValue && (race.TargetLaps < 0 || race.TargetLaps > 1000)) throw ApiException.BadRequest("race " + race.ExternalId + ": targetLaps must be 0-1000");
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var channels = new HashSet<Channel>();
                    foreach (var seat in race.Pilots ?? new List<RacePilotRequest>())
                    {
                        if (seat == null || string.IsNullOrWhiteSpace(seat.Pilot)) throw ApiException.BadRequest("race " + race.ExternalId + ": every seat needs a pilot");
                        // An external reference must name a pilot in this plan or one already on
                        // the event. Names and GUIDs are not checked here; PlannedPilot handles
                        // them below.
                        int ext; if (TryExternalRef(seat.Pilot, out ext) && !pilotIds.Contains(ext) && !eventManager.Event.Pilots.Any(p => p.ExternalID == ext))
                            throw ApiException.BadRequest("race " + race.ExternalId + ": pilot ext:" + ext + " isn't in the plan or the event");
                        // This compares the raw references, so a pilot seated once by name and
                        // once by external id passes here. The identity check in the second pass
                        // catches that case.
                        if (!names.Add(seat.Pilot.Trim())) throw ApiException.BadRequest("race " + race.ExternalId + ": " + seat.Pilot + " is seated twice");
                        if (seat.Channel != null)
                        {
                            var channel = ChannelRef(seat.Channel);
                            if (channel == null) throw ApiException.BadRequest("race " + race.ExternalId + ": unknown channel '" + seat.Channel + "'");
                            if (!channels.Add(channel)) throw ApiException.BadRequest("race " + race.ExternalId + ": two pilots are on " + channel.GetBandChannelText());
                        }
                    }
                    // What Lineup will make of the seats once the plan's pilots are in, so that a
                    // plan it would refuse is refused here, before anything is saved: each seat's
                    // pilot must exist or be makeable, sit once, and get a channel clear of the others.
                    var seated = new List<object>();
                    var taken = new List<Channel>();
                    foreach (var seat in race.Pilots ?? new List<RacePilotRequest>())
                    {
                        // PlannedPilot returns a PlanPilot, an event or database Pilot, or a
                        // lower-cased name. Contains then uses Equals, so two unknown names that
                        // differ only in case are the same seat.
                        object who = PlannedPilot(plan, seat.Pilot, out Channel own);
                        if (seated.Contains(who)) throw ApiException.BadRequest("race " + race.ExternalId + ": " + seat.Pilot.Trim() + " is listed twice");
                        seated.Add(who);
                        // A channel counts as taken if it equals, or interferes with, any channel
                        // already given to an earlier seat in this race.
                        Func<Channel, bool> isTaken = c => taken.Any(x => x == c || x.InterferesWith(c));
                        Channel channel = ChannelRef(seat.Channel);
                        if (channel != null && isTaken(channel)) throw ApiException.BadRequest("race " + race.ExternalId + ": two pilots are on " + channel.GetBandChannelText());
                        // With no explicit channel, the pilot's own channel is used if it is free;
                        // otherwise the first free event channel is used. For example, if own is
                        // taken by seat one, the first event channel clear of seat one is chosen.
                        if (channel == null) channel = own != null && !isTaken(own) ? own : eventManager.Channels.FirstOrDefault(c => !isTaken(c));
                        if (channel == null) throw ApiException.BadRequest("race " + race.ExternalId + ": no free channel for " + seat.Pilot.Trim());
                        taken.Add(channel);
                    }
                }
            }
        }

        /// <summary>
        /// Who a seat's pilot reference will be once the plan's pilots are synced, as PilotRef then
        /// resolves it: a plan pilot, an event or database pilot, or (a name) a pilot made by name.
        /// A GUID that matches nobody is a 404, as in Lineup. <paramref name="channel"/> is the
        /// pilot's event channel after the sync, null when not known beforehand.
        /// </summary>
        private object PlannedPilot(MeetingPlanRequest plan, string reference, out Channel channel)
        {
            // Only reads the plan and the event; nothing is created here, so validation stays free
            // of side effects.
            var planned = plan.Pilots ?? new List<PlanPilot>();
            var pilots = eventManager.Event.Pilots.Where(p => p != null).ToList();
            // The event pilot a plan pilot becomes: by externalId, else by name, as SyncPilot matches.
            Pilot Target(PlanPilot pp) => pilots.FirstOrDefault(p => p.ExternalID == pp.ExternalId)
                ?? pilots.FirstOrDefault(p => string.Equals(p.Name, pp.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            string s = reference.Trim();
            bool isExt = TryExternalRef(s, out int ext), isId = Guid.TryParse(s, out Guid id);
            // A GUID never matches a plan pilot, since plan pilots have no ID yet. Plain names
            // match a plan pilot's trimmed name, ignoring case.
            var byPlan = isExt ? planned.FirstOrDefault(pp => pp.ExternalId == ext)
                : isId ? null : planned.FirstOrDefault(pp => string.Equals(pp.Name.Trim(), s, StringComparison.OrdinalIgnoreCase));
            if (byPlan != null)
            {
                var target = Target(byPlan);
                // A channel given in the plan wins. Otherwise the prediction falls back to the
                // channel of the event pilot this plan pilot will become.
                channel = ChannelRef(byPlan.Channel) ?? (target != null ? eventManager.GetChannel(target) : null);
                return byPlan;
            }
            var existing = isExt ? pilots.FirstOrDefault(p => p.ExternalID == ext)
                : isId ? eventManager.GetPilot(id) ?? AllPilots().FirstOrDefault(p => p.ID == id) ?? throw ApiException.NotFound("pilot '" + reference + "'")
                : pilots.Concat(AllPilots()).FirstOrDefault(p => string.Equals(p.Name, s, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                channel = null;
                // An unknown name stands for a pilot that will be made by name. Lower-casing it
                // makes case variants compare equal in the caller's seated list.
                return s.ToLowerInvariant();
            }
            channel = eventManager.GetChannel(existing);
            // When a plan pilot will map onto this existing pilot, that plan pilot is returned
            // instead. Then "ext:" and GUID references to one person compare equal as seats.
            return (object)planned.FirstOrDefault(pp => Target(pp) == existing) ?? existing;
        }

        private SyncItemDto SyncPilot(PlanPilot pp, bool dry)
        {
            string name = pp.Name.Trim();
            // Matches by ExternalId first, then by name ignoring case, as Target does in
            // PlannedPilot.
            var pilot = eventManager.Event.Pilots.FirstOrDefault(p => p.ExternalID == pp.ExternalId)
                     ?? eventManager.Event.Pilots.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (pilot == null)
            {
                // A dry-run creation has no pilot, so the report carries no Id.
                if (dry) return new SyncItemDto { ExternalId = pp.ExternalId, Action = "created", Message = name };
                pilot = eventManager.GetCreatePilot(name);
                ApplyPilot(pilot, pp);
                var channel = ChannelRef(pp.Channel);
                // The plan's channel is used when it resolves; otherwise the event picks one.
                if (channel != null) eventManager.AddPilot(pilot, channel);
                else eventManager.AddPilot(pilot);
                // Saved after ApplyPilot and AddPilot, so the stored row includes the plan's
                // fields.
                using (var db = DatabaseFactory.Open(eventManager.EventId)) db.Update(pilot);
                return new SyncItemDto { ExternalId = pp.ExternalId, Id = pilot.ID, Action = "created", Message = name };
            }
            // a different name wins unless the plan's name is someone else's outright
            if (!string.Equals(pilot.Name, name, StringComparison.Ordinal) &&
                eventManager.Event.Pilots.Any(p => p != pilot && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                return new SyncItemDto { ExternalId = pp.ExternalId, Id = pilot.ID, Action = "conflict", Message = "another pilot is already named '" + name + "'" };

            var wanted = ChannelRef(pp.Channel);
            // Null optional fields in the plan mean "leave as is", so they never make a pilot
            // differ.
            bool same = pilot.ExternalID == pp.ExternalId
                     && string.Equals(pilot.Name, name, StringComparison.Ordinal)
                     && (pp.FirstName == null || pp.FirstName == pilot.FirstName)
                     && (pp.LastName == null || pp.LastName == pilot.LastName)
                     && (pp.DiscordId == null || pp.DiscordId == pilot.DiscordID)
                     && (pp.PracticePilot == null || pp.PracticePilot == pilot.PracticePilot)
                     && (wanted == null || wanted == eventManager.GetChannel(pilot));
            if (same) return new SyncItemDto { ExternalId = pp.ExternalId, Id = pilot.ID, Action = "unchanged", Message = pilot.Name };
            if (dry) return new SyncItemDto { ExternalId = pp.ExternalId, Id = pilot.ID, Action = "updated", Message = name };

            pilot.Name = name;
            ApplyPilot(pilot, pp);
            using (var db = DatabaseFactory.Open(eventManager.EventId)) db.Update(pilot);
            // The refresh follows the save, so the event sees the stored values. The channel is
            // moved last, and only when it differs.
            eventManager.RefreshPilots(new[] { pilot });
            if (wanted != null && wanted != eventManager.GetChannel(pilot)) eventManager.SetPilotChannel(pilot, wanted);
            return new SyncItemDto { ExternalId = pp.ExternalId, Id = pilot.ID, Action = "updated", Message = name };
        }

        private static void ApplyPilot(Pilot pilot, PlanPilot pp)
        {
            // ExternalId is always overwritten, so a pilot matched by name takes on the plan's id
            // and matches by id next time.
            pilot.ExternalID = pp.ExternalId;
            if (pp.FirstName != null) pilot.FirstName = pp.FirstName;
            if (pp.LastName != null) pilot.LastName = pp.LastName;
            if (pp.DiscordId != null) pilot.DiscordID = pp.DiscordId;
            if (pp.PracticePilot != null) pilot.PracticePilot = pp.PracticePilot.Value;
        }

        private SyncItemDto SyncRace(PlanRace pr, Round round, int roundExternalId, bool dry)
        {
            var race = RaceManager.Races.FirstOrDefault(x => x.Valid && x.ExternalID == pr.ExternalId);
            // The current race counts as locked during its pre-start delay, as well as once it has
            // started, ended or is running.
            if (race != null && (race.Started || race.Ended || race.Running || (race == RaceManager.CurrentRace && RaceManager.PreRaceStartDelay)))
                return new SyncItemDto { ExternalId = pr.ExternalId, Id = race.ID, Action = "locked", Message = "already run (" + RaceState(race) + "); left as it is" };
            // A race matched by ExternalId in another round is reported, not moved. In a dry run
            // with a new round, round is null and this check is skipped.
            if (race != null && round != null && race.Round != round)
                return new SyncItemDto { ExternalId = pr.ExternalId, Id = race.ID, Action = "conflict", Message = "it is in another round; delete it or move it in FPVTrackside first" };

            if (dry)
            {
                // In a dry run, new pilots may not exist yet, so the raw-plan overload is used to
                // compare lineups.
                if (race == null) return new SyncItemDto { ExternalId = pr.ExternalId, Action = "created" };
                return new SyncItemDto
                {
                    ExternalId = pr.ExternalId, Id = race.ID,
                    Action = (LineupDiffers(race, pr) || (pr.TargetLaps != null && pr.TargetLaps != race.TargetLaps)) ? "updated" : "unchanged",
                };
            }

            // Resolved only on the real path, after pilots are synced, so seats naming new plan
            // pilots can be found.
            var lineup = Lineup(pr.Pilots);
            if (race == null)
            {
                race = RaceManager.AddRaceToRound(round);
                // An empty lineup leaves the new race with no seats.
                if (lineup.Any()) RaceManager.SetRacePilots(race, lineup, false);
                ApplyRace(race, pr.ExternalId, pr.TargetLaps);
                return new SyncItemDto { ExternalId = pr.ExternalId, Id = race.ID, Action = "created", Message = race.RaceName };
            }

            bool changed = false;
            if (LineupDiffers(race, lineup))
            {
                // Seats are removed and re-added one at a time, rather than replaced all at once,
                // for the selected unrun race.
                if (IsSelectedAndUnrun(race))
                {
                    // the race the race control points at: re-seat through the board's own path, so the GUI updates
                    foreach (var pilot in race.Pilots.ToArray()) if (pilot != null) RaceManager.RemovePilotFromCurrentRace(pilot, false);
                    foreach (var seat in lineup) Seat(race, seat.Item1, seat.Item2);
                }
                else RaceManager.SetRacePilots(race, lineup, false);
                changed = true;
            }
            // A null TargetLaps leaves the race's laps as they are. ApplyRace gets null for the
            // id, so the ExternalId stays.
            if (pr.TargetLaps != null && pr.TargetLaps != race.TargetLaps) { ApplyRace(race, null, pr.TargetLaps); changed = true; }
            return new SyncItemDto { ExternalId = pr.ExternalId, Id = race.ID, Action = changed ? "updated" : "unchanged", Message = race.RaceName };
        }

        private bool LineupDiffers(Race race, List<Tuple<Pilot, Channel>> lineup)
        {
            // Both sides become (pilot id, channel id) pairs sorted by pilot id, so seat order
            // doesn't matter. A missing channel becomes Guid.Empty. For example, [(B,c2),(A,c1)]
            // equals [(A,c1),(B,c2)].
            var current = race.PilotChannelsSafe.Where(pc => pc.Pilot != null).Select(pc => Tuple.Create(pc.Pilot.ID, pc.Channel?.ID ?? Guid.Empty)).OrderBy(t => t.Item1).ToList();
            var wanted = lineup.Select(s => Tuple.Create(s.Item1.ID, s.Item2?.ID ?? Guid.Empty)).OrderBy(t => t.Item1).ToList();
            return !current.SequenceEqual(wanted);
        }

        /// <summary>Compare a race's seats with a raw plan lineup; a pilot reference that can't be resolved counts as a difference.</summary>
        private bool LineupDiffers(Race race, PlanRace pr)
        {
            var seats = pr.Pilots ?? new List<RacePilotRequest>();
            var currentPilotChannels = race.PilotChannelsSafe.Where(pc => pc.Pilot != null).ToArray();
            // Any difference in seat count is a difference, before any pilot is resolved.
            if (currentPilotChannels.Length != seats.Count) return true;
            foreach (var seat in seats)
            {
                Pilot p;
                // A reference that PilotRef refuses, such as a pilot not yet created, counts as a
                // change rather than failing the dry run.
                try { p = PilotRef(seat.Pilot, false); }
                catch (ApiException) { return true; }
                var wanted = currentPilotChannels.FirstOrDefault(x => x.Pilot == p);
                if (wanted == null) return true;
                var c = ChannelRef(seat.Channel);
                // A seat with no channel accepts whatever channel the pilot has now.
                if (c != null && c != wanted.Channel) return true;
            }
            return false;
        }
    }
}
