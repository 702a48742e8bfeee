using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BracketEngine;
using RaceLib;
using Melraren.Api;
using Race = RaceLib.Race;

namespace Melraren.Seeder
{
    /// <summary>
    /// The integration hub: turns a DSL format into real FPVTrackside rounds
    /// (one Round = one stage), adopts finished races, and applies placements
    /// back onto the bracket.
    /// </summary>
    public class StageService : IDisposable
    {
        private readonly EventManager eventManager;
        private readonly StageStore store;
        private readonly Action<Action> defer;

        /// <summary>
        /// Pilots per generated Main when a mains stage names none.
        /// </summary>
        public const int PilotsPerDefaultMain = 8;

        private RaceLib.RaceManager RaceManager => eventManager.RaceManager;
        public StageStore Store => store;

        public event Action<int> OnStageChanged;

        /// <summary>Problem keys are "stageid:raceid", so a stage's problems
        /// can be dropped together.</summary>
        private static string ProblemKey(StageRecord rec, string raceId) => rec.Id + ":" + raceId;

        /// <summary>
        /// Everything the gateway console needs to count at a glance: stages,
        /// problems, and how much of each stage still wants flying.
        /// </summary>
        public class StatusSummary
        {
            public int Stages;
            public int Problems;
            public int ReadyToSend;
            public int RacesDone;
            public int RacesTotal;
            public bool AllComplete;
        }

        /// <summary>
        /// Counts stages, problems and races across every stage.
        /// </summary>
        public StatusSummary Summary()
        {
            var status = new StatusSummary();
            var all = store.All();
            status.Stages = all.Count;
            status.Problems = problems.Count;
            // AllComplete starts false when there are no stages, so an empty event never reads as
            // finished.
            status.AllComplete = all.Count > 0;
            foreach (var rec in all)
            {
                var format = Format(rec);
                var waiting = WaitingOn(format);
                foreach (var rv in Views(format).Where(r => !r.IsVoid))
                {
                    status.RacesTotal++;
                    if (rv.IsComplete) status.RacesDone++;
                    else if (Ready(rv, waiting) && LinkedRace(rec, rv.Id) == null) status.ReadyToSend++;
                }
                if (!format.IsComplete()) status.AllComplete = false;
            }
            return status;
        }

        /// <summary>Stages whose auto-send already has a (deferred) pass queued,
        /// so repeated requests drive a single send.</summary>
        private readonly HashSet<int> autoSendQueued = new HashSet<int>();
        private readonly HashSet<string> problems = new HashSet<string>();

        public StageService(EventManager eventManager, Func<string> eventDirectory,
            Action<Action> defer = null)
        {
            this.eventManager = eventManager;
            // Without a defer action, QueueAutoSend runs its pass at once, inside the caller's own
            // save.
            this.defer = defer ?? (a => a());      // by default queued work runs inline on the calling thread
            store = new StageStore(eventDirectory);

            eventManager.RaceManager.OnRaceEnd += OnRaceFinished;
            eventManager.ResultManager.RaceResultsChanged += OnRaceFinished;
        }

        public void Dispose()
        {
            // The handlers are detached so a disposed service does not keep applying results to
            // stages.
            eventManager.RaceManager.OnRaceEnd -= OnRaceFinished;
            eventManager.ResultManager.RaceResultsChanged -= OnRaceFinished;
        }

        public static FormatConfig ToConfig(StageRecord rec)
        {
            var setup = rec.Setup ?? new StageSetup();
            var cfg = new FormatConfig
            {
                PilotCount = rec.Pilots.Count,
                PilotNames = rec.Pilots.ToList(),
                EliminationType = setup.EliminationType,
                PilotsPerRace = setup.PilotsPerRace,
                PilotsToAdvance = setup.PilotsToAdvance,
                FinalsFormat = setup.FinalsFormat,
                AceWinsRequired = setup.AceWinsRequired,
                Mains = setup.Mains,
                Rounds = setup.Rounds,
                Direction = setup.Direction,
                PointsTable = setup.PointsTable,
                DropWorst = setup.DropWorst,
                MainsDivisions = setup.Divisions,
                MainsRosters = setup.MainsRosters,
                QualifierCTA = setup.QualifierCta,
                QualifierPhotoSeed = setup.QualifierSeed == "photo",
                PilotsPerMain = setup.PilotsPerMain,
                BumpUp = setup.BumpUp,
                CTAMains = setup.CtaMains,
            };
            // Mains defaults (mains by pilot count / three rounds / descending / the
            // default points table) are filled in here, where Format() and the save
            // path both reach them.
            if (rec.Format == "mains") ApplyMainsDefaults(cfg);
            return cfg;
        }

        public static readonly int[] DefaultPoints = { 25, 18, 15, 12, 10, 8, 6, 4 };

        private static void ApplyMainsDefaults(FormatConfig cfg)
        {
            if (cfg.Mains == null || cfg.Mains.Count == 0)
                cfg.Mains = Enumerable.Range(0, Math.Max(1, Math.Min(26, (cfg.PilotCount + 8 - 1) / 8))).Select(i => ((char)('A' + i)).ToString()).ToList();
            if (cfg.Rounds < 1) cfg.Rounds = 3;
            if (string.IsNullOrEmpty(cfg.Direction)) cfg.Direction = "descending";
            if (cfg.PointsTable == null || cfg.PointsTable.Count == 0)
                cfg.PointsTable = DefaultPoints.Select((pts, i) => new { pts, i }).ToDictionary(x => x.i + 1, x => x.pts);
        }

        /// <summary>
        /// Format for a stage, rebuilt from its saved state when it has one.
        /// </summary>
        public IRaceFormat Format(StageRecord rec)
        {
            var config = ToConfig(rec);
            // A stage without saved state is built fresh from its config; otherwise the saved
            // bracket is restored on top of the same config.
            return string.IsNullOrEmpty(rec.State)
                ? RaceFormats.Create(rec.Format, config)
                : RaceFormats.FromState(rec.Format, config, rec.State);
        }

        private void Persist(StageRecord rec, IRaceFormat format)
        {
            rec.State = format.StateJson();
            store.Save(rec);
            OnStageChanged?.Invoke(rec.Id);
            QueueAutoSend(rec);
        }

        // ---------------- Stage management ----------------

        public StageRecord Create(string name, string format, StageSetup setup, IList<Pilot> seededPilots, IList<string> seatChannels)
        {
            var rec = new StageRecord
            {
                Name = name,
                Format = string.IsNullOrEmpty(format) ? "elimination" : format,
                Setup = setup ?? new StageSetup(),
                Pilots = seededPilots.Select(p => p.ID.ToString()).ToList(),
                PilotNames = seededPilots.ToDictionary(p => p.ID.ToString(), p => p.Name),
                SeatChannels = (seatChannels ?? new List<string>()).ToList(),
            };

            // Build once up front so bad config fails at creation, not at first "send ready".
            var format_ = RaceFormats.Create(rec.Format, ToConfig(rec));
            rec.State = format_.StateJson();            // store the seeded bracket

            store.Add(rec);
            Tools.Logger.HTTP.Log(this, "Stage created: " + rec.Name + " (" + rec.Format + ", " + rec.Pilots.Count + " pilots)");
            OnStageChanged?.Invoke(rec.Id);
            QueueAutoSend(rec);
            return rec;
        }

        public void Rename(StageRecord rec, string name)
        {
            rec.Name = name;
            store.Save(rec);

            // Keep the trackside stage's name in step.
            var stage = eventManager.RoundManager.GetStages().FirstOrDefault(s => s.ID == rec.TracksideStageId);
            if (stage != null)
            {
                using (var db = DatabaseFactory.Open(eventManager.EventId))
                {
                    stage.Name = name;
                    db.Update(stage);
                }
            }

            OnStageChanged?.Invoke(rec.Id);
        }

        /// <summary>
        /// Replaces the chosen seat channels (empty means all channels).
        /// </summary>
        public void SetSeatChannels(StageRecord rec, IList<string> seats)
        {
            rec.SeatChannels = seats.ToList();
            store.Save(rec);
            OnStageChanged?.Invoke(rec.Id);
        }

        public void SetAutoResults(StageRecord rec, bool on)
        {
            rec.AutoResults = on;
            store.Save(rec);
            OnStageChanged?.Invoke(rec.Id);
        }

        /// <summary>
        /// Turning it on queues a send of anything already ready.
        /// </summary>
        public void SetAutoSend(StageRecord rec, bool on)
        {
            rec.AutoSend = on;
            store.Save(rec);
            OnStageChanged?.Invoke(rec.Id);
            QueueAutoSend(rec);
        }

        /// <summary>
        /// Schedules one pass for an auto-send stage: unneeded races are removed,
        /// then everything ready is sent. Requests made before the pass runs
        /// collapse into it.
        /// </summary>
        private void QueueAutoSend(StageRecord rec)
        {
            // HashSet.Add returns false when a pass is already queued, so a burst of saves during
            // one operation collapses into a single deferred send.
            if (!rec.AutoSend || !autoSendQueued.Add(rec.Id)) return;
            var id = rec.Id;
            defer(() =>
            {
                // The id is removed before the work runs, so a Persist triggered by this pass's
                // own sends queues one more pass instead of being lost.
                autoSendQueued.Remove(id);
                try
                {
                    // The record is reloaded by id because the stage may have been deleted or had
                    // auto-send turned off between queueing and running.
                    var stage = store.Get(id);
                    if (stage == null || !stage.AutoSend) return;
                    // Unneeded races are removed before sending so a void race's round slot is
                    // cleared before new races are added.
                    RemoveUnneeded(stage);
                    var created = SendReady(stage, true, out var problems);
                    foreach (var p in problems) Tools.Logger.HTTP.Log(this, "Stage " + stage.Name + " auto-send " + p.Key + ": " + p.Value);
                    if (created.Count > 0) Tools.Logger.HTTP.Log(this, "Stage " + stage.Name + " auto-sent " + created.Count + " race(s)");
                }
                catch (Exception e)
                {
                    Tools.Logger.HTTP.LogException(this, e);
                }
            });
        }

        /// <summary>
        /// Removes the trackside races of races the bracket no longer needs,
        /// unless they have started or are the current race.
        /// </summary>
        private void RemoveUnneeded(StageRecord rec)
        {
            var changed = false;
            foreach (var rv in Views(Format(rec)).Where(x => x.IsVoid))
            {
                var race = LinkedRace(rec, rv.Id);
                if (race == null || race.Started || race == RaceManager.CurrentRace) continue;
                RaceManager.RemoveRace(race, true);
                rec.Links.Remove(rv.Id);
                changed = true;
                Tools.Logger.HTTP.Log(this, "Stage " + rec.Name + " removed " + race.RaceName + " (" + rv.Id + " not needed)");
            }
            if (changed)
            {
                store.Save(rec);
                OnStageChanged?.Invoke(rec.Id);
            }
        }

        public void Delete(StageRecord rec)
        {
            store.Delete(rec.Id);
            // The trailing ':' keeps stage 1 from dropping problems of stage 12.
            problems.RemoveWhere(k => k.StartsWith(rec.Id + ":"));
            OnStageChanged?.Invoke(rec.Id);
        }

        // ---------------- Race lookup ----------------

        public RaceView View(IRaceFormat f, string raceId)
        {
            var rv = Views(f).FirstOrDefault(r => r.Id == raceId);
            if (rv == null) throw new BracketException("race " + raceId + " is not in this stage");
            return rv;
        }

        // ---------------- Recording / result lock ----------------

        /// <summary>
        /// Records a race's placement: a first result is applied, an already
        /// recorded one is edited. The lock is set as asked and any problem for
        /// the race is cleared.
        /// </summary>
        public void RecordResult(StageRecord rec, string raceId, IList<string> placement, bool lockIt)
        {
            var format = Format(rec);
            // A race that already has a result goes through EditRace, which may refuse once later
            // races depend on it; ApplyPlacement is only for a first result.
            if (View(format, raceId).IsComplete) format.EditRace(raceId, placement);
            else format.ApplyPlacement(raceId, placement);
            SetLock(rec, raceId, lockIt);
            // The problem is cleared after the bracket accepts the placement; if either call
            // throws, the problem stays.
            problems.Remove(ProblemKey(rec, raceId));
            Persist(rec, format);
        }

        /// <summary>
        /// Clears a race's recorded result, its lock and any problem for it.
        /// </summary>
        public void ResetResult(StageRecord rec, string raceId)
        {
            var format = Format(rec);
            View(format, raceId);                    // validates the race id first
            format.ResetRace(raceId);
            SetLock(rec, raceId, false);
            problems.Remove(ProblemKey(rec, raceId));
            Persist(rec, format);
        }

        public void Lock(StageRecord rec, string raceId, bool locked)
        {
            View(Format(rec), raceId);           // validates the name
            SetLock(rec, raceId, locked);
            // Unlocking keeps any problem, since the race may still disagree with the timer.
            if (locked) problems.Remove(ProblemKey(rec, raceId));
            store.Save(rec);
            OnStageChanged?.Invoke(rec.Id);
        }

        private static void SetLock(StageRecord rec, string raceId, bool locked)
        {
            // Remove then Add keeps the race id in Locked at most once whichever way the lock
            // goes.
            rec.Locked.Remove(raceId);
            if (locked) rec.Locked.Add(raceId);
        }

        // ---------------- Integration ----------------

        /// <summary>
        /// A finished FPVTrackside race's pilots in FPVTrackside's result order,
        /// limited to the stage race's pilots; pilots without a result go last.
        /// </summary>
        /// <returns>null while the race has not ended.</returns>
        public List<string> TimingOrder(Race race, IEnumerable<string> stageRacePilots)
        {
            if (race == null || !race.Ended) return null;

            var inRace = new HashSet<string>(stageRacePilots);
            // Results for pilots outside this stage race are dropped, and Distinct keeps each
            // pilot's first, best-ranked entry when the result list repeats a pilot.
            var resultsOrder = eventManager.ResultManager.GetOrderedResults(race)
                .Where(r => r.Pilot != null).Select(r => r.Pilot.ID.ToString())
                .Where(inRace.Contains).Distinct().ToList();
            // With none of the stage race's pilots in the results there is nothing usable yet.
            if (resultsOrder.Count == 0) return resultsOrder;

            // Pilots FPVTrackside recorded nothing for rank after everyone it did record.
            foreach (var pilot in stageRacePilots)
                if (!resultsOrder.Contains(pilot)) resultsOrder.Add(pilot);

            return resultsOrder;
        }

        public enum TimingOutcome
        {
            NotLinked,      // race wasn't created by this stage
            NotFinished,    // not yet ended / results not settled
            Locked,         // manually pinned: placement is untouchable
            Unchanged,      // re-run, but the result is the same
            Applied,        // first placement recorded
            Updated,        // re-run corrected the placement
            Blocked,        // a re-run whose result the bracket can no longer take
            Failed,
        }

        /// <summary>
        /// Applies the linked race's result. A first result is recorded; a re-run
        /// with a different result corrects the placement when the bracket still
        /// allows it. A locked race is left alone.
        ///
        /// Failures are recorded as problems, not raised.
        /// </summary>
        public TimingOutcome ApplyFromTiming(StageRecord rec, string raceId, out string detail)
        {
            var outcome = ApplyFromTimingCore(rec, raceId, out detail);
            switch (outcome)
            {
                // A problem the operator is expected to fix.
                case TimingOutcome.Blocked:
                case TimingOutcome.Failed:
                    problems.Add(ProblemKey(rec, raceId));
                    break;
                // A success, a locked or an unlinked race clears any earlier problem.
                case TimingOutcome.NotLinked:
                case TimingOutcome.Locked:
                case TimingOutcome.Unchanged:
                case TimingOutcome.Applied:
                case TimingOutcome.Updated:
                    problems.Remove(ProblemKey(rec, raceId));
                    break;
            }
            return outcome;
        }

        private TimingOutcome ApplyFromTimingCore(StageRecord rec, string raceId, out string detail)
        {
            detail = null;
            if (!rec.Links.TryGetValue(raceId, out var tracksideId))
                return TimingOutcome.NotLinked;

            // The operator's deliberate say-so wins over the timer.
            if (rec.Locked.Contains(raceId))
                return TimingOutcome.Locked;

            var race = RaceManager.GetRaceByRaceId(tracksideId);
            // A race that was discarded, wiped or is still running is reported as NotFinished, so
            // it is neither a problem nor cleared.
            if (race == null || !race.Valid || !race.Ended) return TimingOutcome.NotFinished;

            var format = Format(rec);
            var rv = Views(format).FirstOrDefault(r => r.Id == raceId);
            // A void race, or one the bracket no longer lists, is treated like an unlinked race,
            // which also clears any earlier problem for it.
            if (rv == null || rv.IsVoid) return TimingOutcome.NotLinked;

            var order = TimingOrder(race, rv.Pilots);
            // An empty order means FPVTrackside has nothing usable yet, such as a race with none
            // of the stage's pilots, so nothing is applied.
            if (order == null || order.Count == 0) return TimingOutcome.NotFinished;

            try
            {
                if (!rv.IsComplete)
                {
                    format.ApplyPlacement(raceId, order);
                    Persist(rec, format);
                    Tools.Logger.HTTP.Log(this, "Stage " + rec.Name + " race " + raceId + " recorded from timing");
                    return TimingOutcome.Applied;
                }

                // A re-run: compare with the recorded result, flown order included.
                var recorded = rv.Winners.Count > 0 || rv.Losers.Count > 0
                    ? rv.Winners.Concat(rv.Losers).ToList()
                    : rv.Pilots.ToList();
                // The comparison is order-sensitive, so a re-run with the same pilots in a
                // different finishing order counts as changed.
                if (recorded.SequenceEqual(order)) return TimingOutcome.Unchanged;

                string refuse;
                // The bracket may refuse an edit once later races depend on this result; that is
                // reported as Blocked so the operator can edit it by hand.
                if (!format.CanEditRace(raceId, out refuse))
                {
                    detail = "the re-run's result differs but " + refuse +
                        " — edit it on the stage page if it needs changing";
                    Tools.Logger.HTTP.Log(this, "Stage " + rec.Name + " race " + raceId + " re-run NOT applied: " + refuse);
                    return TimingOutcome.Blocked;
                }
                format.EditRace(raceId, order);
                Persist(rec, format);
                Tools.Logger.HTTP.Log(this, "Stage " + rec.Name + " race " + raceId + " updated from a re-run");
                return TimingOutcome.Updated;
            }
            catch (BracketException e)
            {
                detail = Terms.Trackside(e.Message);
                Tools.Logger.HTTP.Log(this, "Stage " + rec.Name + " race " + raceId + ": " + e.Message);
                return TimingOutcome.Failed;
            }
        }

        /// <summary>
        /// Applies the settled results of every linked race, repeating while the
        /// cascade moves forward, and reports the outcome per race.
        /// </summary>
        public Dictionary<string, TimingOutcome> Sync(StageRecord rec)
        {
            var outcomes = new Dictionary<string, TimingOutcome>();
            // Twenty passes caps the loop; each pass can only unlock races whose line-up depended
            // on a race applied in the previous pass, so a real cascade settles well within that.
            for (var pass = 0; pass < 20; pass++)   // bounded: each later race needs an earlier one
            {
                var moved = false;
                // Keys are copied to a list because ApplyFromTiming persists and can queue sends
                // that add entries to rec.Links during the loop.
                foreach (var raceId in rec.Links.Keys.ToList())
                {
                    var outcome = ApplyFromTiming(rec, raceId, out var detail);
                    // A result applied in an earlier pass is kept over the "unchanged" of the passes after it.
                    if (!(outcomes.TryGetValue(raceId, out var before) && before is TimingOutcome.Applied or TimingOutcome.Updated))
                        outcomes[raceId] = outcome;
                    // Only Applied and Updated count as movement; Unchanged, Locked or Blocked
                    // results cannot change any later line-up, so repeating would not help.
                    moved |= outcome == TimingOutcome.Applied || outcome == TimingOutcome.Updated;
                }
                if (!moved) break;
            }
            return outcomes;
        }

        private void OnRaceFinished(Race race)
        {
            // Both the race-end and the results-changed events land here; results edited on an
            // unfinished race are ignored until it ends.
            if (race == null || !race.Ended) return;        // nothing to apply before the race ends

            try
            {
                foreach (var rec in store.All())
                {
                    if (!rec.AutoResults) continue;

                    // Every stage race linked to this trackside race.
                    foreach (var link in rec.Links.Where(l => l.Value == race.ID).ToList())
                        ApplyFromTiming(rec, link.Key, out _);
                }
            }
            catch (Exception e)
            {
                Tools.Logger.HTTP.LogException(this, e);
            }
        }

        /// <summary>The stage's live race object, or null if it was discarded/wiped.</summary>
        public Race LinkedRace(StageRecord rec, string raceId)
        {
            if (!rec.Links.TryGetValue(raceId, out var id)) return null;
            var race = RaceManager.GetRaceByRaceId(id);
            return race != null && race.Valid ? race : null;
        }

        // ---------------- Send-ready ----------------

        /// <summary>
        /// The trackside round for a race's round key: the linked one while it
        /// exists (renamed if needed), otherwise a new one put into the stage.
        /// </summary>
        private Round RoundFor(StageRecord rec, IRaceFormat f, RaceView rv)
        {
            var key = RoundKey(rv);
            var name = RoundName(f, key);

            Round round;
            // The round is reused only while it still exists and is valid; if it was deleted in
            // FPVTrackside, a fresh round is linked under the same key.
            if (rec.RoundLinks.TryGetValue(key, out var id))
            {
                round = eventManager.Event.Rounds.FirstOrDefault(r => r.ID == id && r.Valid);
                if (round != null)
                {
                    if (round.Name != name) eventManager.RoundManager.RenameRound(round, name);
                    return round;
                }
            }

            // Reuse an empty last round, otherwise create one.
            round = EmptyLastRound() ?? eventManager.RoundManager.CreateEmptyRound(EventTypes.Race, null, null);
            eventManager.RoundManager.RenameRound(round, name);
            rec.RoundLinks[key] = round.ID;
            PutInTracksideStage(rec, round);
            return round;
        }

        /// <summary>The event's last round when it is empty and in no stage,
        /// switched to a race round if it is of another type.</summary>
        private Round EmptyLastRound()
        {
            var rounds = eventManager.RoundManager;
            var last = rounds.GetLastRound();
            // A last round is reused only when it has no races and belongs to no stage, so no
            // other stage's round is taken over.
            if (last == null || last.Stage != null || !rounds.IsEmpty(last)) return null;
            if (last.EventType != EventTypes.Race)
            {
                last.EventType = EventTypes.Race;
                using (var db = DatabaseFactory.Open(eventManager.EventId)) db.Update(last);
            }
            return last;
        }

        /// <summary>
        /// Groups races into rounds: the id's prefix before ':' (if any) plus
        /// the race's round number.
        /// </summary>
        private static string RoundKey(RaceView rv)
        {
            // The prefix before ':' marks which main a race belongs to, so "B:3" gives key "B:3"
            // and a race id without ':' gives just its round number, for example "3".
            var prefix = rv.Id.Contains(':') ? rv.Id.Substring(0, rv.Id.IndexOf(':')) : "";
            return (prefix.Length > 0 ? prefix + ":" : "") + rv.Round;
        }

        /// <summary>
        /// The round's name from the titles of its races, each with its own
        /// " — Race N" suffix stripped and duplicates dropped.
        /// </summary>
        public static string RoundName(IRaceFormat f, string key)
        {
            var parts = new List<string>();
            foreach (var rv in Views(f).Where(x => RoundKey(x) == key))
            {
                var label = Terms.Trackside(rv.Title ?? "");
                var game = raceSuffix.Replace(label, "");
                if (game.Length > 0 && !parts.Contains(game)) parts.Add(game);
            }
            // With no titled races the key itself names the round, for example "Round B:2".
            if (parts.Count == 0) return "Round " + key;

            // A leading part up to the first " · " shared by all parts is written once.
            var prefix = "";
            var dot = parts[0].IndexOf(" · ");
            // The shared prefix includes the " · " separator (dot+3 characters): "Mains · A" and
            // "Mains · B" become "Mains · A · B".
            if (dot > 0 && parts.All(p => p.StartsWith(parts[0].Substring(0, dot + 3))))
            {
                prefix = parts[0].Substring(0, dot + 3);
                parts = parts.Select(p => p.Substring(prefix.Length)).ToList();
            }
            return prefix + string.Join(" · ", parts);
        }

        /// <summary>A trailing " — Race N" on a race title.</summary>
        private static readonly Regex raceSuffix = new Regex(@"\s+—\s+Race \d+$");

        private void PutInTracksideStage(StageRecord rec, Round round)
        {
            var rounds = eventManager.RoundManager;
            var stage = rounds.GetStages().FirstOrDefault(s => s.ID == rec.TracksideStageId);

            if (stage != null)
            {
                rounds.SetStage(round, stage);
            }
            else
            {
                using (var db = DatabaseFactory.Open(eventManager.EventId))
                {
                    stage = rounds.CreateStage(db, round, false);
                    stage.Name = rec.Name;          // the stage's own name
                    // The new trackside stage takes its first round's order so it sorts next to
                    // that round.
                    stage.Order = round.Order;      // sits with its first round
                    db.Update(stage);
                }
                rec.TracksideStageId = stage.ID;
            }
        }

        /// <summary>
        /// A stage race's bracket in FPVTrackside's terms: the letter of a main
        /// from the id prefix or a "X Main" label, winners or losers from the
        /// group label, otherwise none.
        /// </summary>
        public static Brackets TracksideBracket(RaceView rv)
        {
            var id = rv.Id;
            var colon = id.IndexOf(':');
            // An id prefix such as "C:" maps straight to bracket C; a prefix that is not a single
            // capital letter gives None rather than falling through to the label.
            if (colon > 0) return Letter(id.Substring(0, colon));

            var label = rv.GroupLabel ?? "";
            if (label.StartsWith("Winners", StringComparison.OrdinalIgnoreCase)) return Brackets.Winners;
            if (label.StartsWith("Redemption", StringComparison.OrdinalIgnoreCase) ||
                label.StartsWith("Losers", StringComparison.OrdinalIgnoreCase)) return Brackets.Losers;

            var main = Regex.Match(label, @"^([A-Z]) Main\b");
            return main.Success ? Letter(main.Groups[1].Value) : Brackets.None;
        }

        private static Brackets Letter(string label) =>
            label.Length == 1 && label[0] >= 'A' && label[0] <= 'Z'
                ? Brackets.A + (label[0] - 'A')
                : Brackets.None;

        /// <summary>The format's races, with missing pilot lists made empty.</summary>
        public static List<RaceView> Views(IRaceFormat f)
        {
            var views = (f.Races() ?? new List<RaceView>()).ToList();
            foreach (var rv in views)
            {
                rv.Pilots = rv.Pilots ?? new List<string>();
                rv.Winners = rv.Winners ?? new List<string>();
                rv.Losers = rv.Losers ?? new List<string>();
            }
            return views;
        }

        /// <summary>
        /// Races whose line-up still depends on earlier races, mapped to the
        /// races they wait on.
        /// </summary>
        public static Dictionary<string, string> WaitingOn(IRaceFormat f)
        {
            var waiting = new Dictionary<string, string>();
            Action<string, BracketProjection> collect = (prefix, p) =>
            {
                if (p == null || p.PredictedSlots == null) return;
                foreach (var slots in p.PredictedSlots)
                {
                    if (slots.Value == null || slots.Value.Count == 0) continue;
                    var sources = slots.Value.Values.Select(slot => slot.SourceRaceId)
                        .Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x).ToList();
                    waiting[prefix + slots.Key] = sources.Count > 0 ? string.Join(", ", sources) : "earlier races";
                }
            };

            try
            {
                if (f is EliminationFormat elimination)
                    collect("", BracketDiagram.Elimination(elimination.Bracket()));
                else if (f is QualifierFormat qualifier)
                    collect("", BracketDiagram.Qualifier(qualifier.Qual()));
                else if (f is MainsProgressionFormat mains)
                {
                    foreach (var (letter, projection) in BracketDiagram.MainsProgression(mains.Mains()))
                        collect(letter + ":", projection);
                }
            }
            catch (BracketException)
            {
                // keep what was collected so far
            }
            return waiting;
        }

        public static bool Ready(RaceView rv, Dictionary<string, string> waiting) =>
            !rv.IsComplete && !rv.IsVoid && !rv.Locked && rv.Pilots.Count > 0 && !waiting.ContainsKey(rv.Id);

        /// <summary>
        /// Sends every ready race. With onlyNew, races already sent are skipped;
        /// otherwise those not yet started are sent again. Failures are returned
        /// per race.
        /// </summary>
        public List<Race> SendReady(StageRecord rec, bool onlyNew, out Dictionary<string, string> problems)
        {
            problems = new Dictionary<string, string>();
            var sent = new List<Race>();
            var format = Format(rec);
            var waiting = WaitingOn(format);
            foreach (var rv in Views(format).Where(x => Ready(x, waiting)))
            {
                var race = LinkedRace(rec, rv.Id);
                // With onlyNew every already linked race is skipped; otherwise only started races
                // are skipped and unstarted ones are refilled with the current line-up.
                if (race != null && (onlyNew || race.Started)) continue;
                try
                {
                    sent.Add(Send(rec, rv.Id));
                }
                catch (BracketException e)
                {
                    problems[rv.Id] = Terms.Trackside(e.Message);
                }
            }
            return sent;
        }

        /// <summary>
        /// Creates (or refills) the FPVTrackside race for a stage race, with its
        /// pilots on their channels.
        /// </summary>
        public Race Send(StageRecord rec, string raceId)
        {
            var format = Format(rec);
            var rv = View(format, raceId);
            if (rv.IsVoid)
                throw new BracketException(raceId + " isn't needed (the champion is already decided)");
            if (rv.Pilots.Count == 0)
                throw new BracketException(raceId + "'s line-up isn't known yet");
            if (WaitingOn(format).TryGetValue(raceId, out var waitingOn))
                throw new BracketException(raceId + " is still waiting on " + waitingOn + " for the rest of its line-up");

            // The line-up is built before any race is created, so a missing pilot or a shortage of
            // channels does not leave an empty trackside race behind.
            var lineup = Lineup(rec, format, rv);
            var race = LinkedRace(rec, raceId);
            // A flown race is never refilled, because that would overwrite pilots FPVTrackside has
            // already timed.
            if (race != null && race.Started)
                throw new BracketException(raceId + " has already been flown in FPVTrackside (" + race.RaceName + ")");

            if (race == null)
            {
                race = RaceManager.AddRaceToRound(RoundFor(rec, format, rv));
                // The link is stored right after the race exists so a later failure cannot orphan
                // it; the record is saved below.
                rec.Links[raceId] = race.ID;
                using (var db = DatabaseFactory.Open(eventManager.EventId))
                {
                    race.Bracket = TracksideBracket(rv);
                    db.Update(race);
                }
            }

            RaceManager.SetRacePilots(race, lineup, false);
            // The current race is set again so FPVTrackside picks up the new pilots and channels.
            if (race == RaceManager.CurrentRace) RaceManager.SetRace(race);

            store.Save(rec);
            OnStageChanged?.Invoke(rec.Id);
            Tools.Logger.HTTP.Log(this, "Stage " + rec.Name + " race " + raceId + " sent as " + race.RaceName);
            return race;
        }

        /// <summary>The pilot for a stage pilot id, from the event or the database.</summary>
        public Pilot PilotById(string id)
        {
            if (!Guid.TryParse(id, out var guid)) return null;
            var pilot = eventManager.GetPilot(guid);
            if (pilot != null) return pilot;
            using (var db = DatabaseFactory.Open(eventManager.EventId))
            {
                return db.All<Pilot>().FirstOrDefault(x => x.ID == guid);
            }
        }

        /// <summary>The pilot's current name, else the one saved with the stage, else the id.</summary>
        public string PilotName(StageRecord rec, string id)
        {
            var pilot = Guid.TryParse(id, out var guid) ? eventManager.GetPilot(guid) : null;
            if (pilot != null) return pilot.Name;
            return rec.PilotNames.TryGetValue(id, out var name) ? name : id;
        }

        /// <summary>
        /// The race's pilots with their channels, in the race's pilot order.
        /// Seats are the stage's seat channels resolved to this event's channels
        /// (empty means all). Pilots keep the channel they flew in an earlier
        /// race where it is still free; the rest take the first free seat (or,
        /// with all seats, their own channel when free). Channels that interfere
        /// with a taken one count as taken.
        /// </summary>
        public List<Tuple<Pilot, Channel>> Lineup(StageRecord rec, IRaceFormat f, RaceView rv)
        {
            var eventChannels = eventManager.Channels ?? new Channel[0];
            var seats = rec.SeatChannels.Select(s => RestApi.ResolveChannel(s, eventChannels))
                .Where(c => c != null).ToList();
            var previous = PreviousChannels(rec, f, rv);

            var lineup = new List<Tuple<Pilot, Channel>>();
            // A channel counts as taken if it is already assigned or interferes with an assigned
            // one, so two pilots never get clashing frequencies even when they are different
            // Channel objects.
            Func<Channel, bool> taken = c => lineup.Any(x => x.Item2 == c || x.Item2.InterferesWith(c));

            var pilots = new List<Pilot>();
            foreach (var id in rv.Pilots)
            {
                var pilot = PilotById(id) ?? throw new BracketException("pilot " + PilotName(rec, id) + " is no longer in FPVTrackside");
                // Pilots found only in the database are added to the event first, because the
                // race's channel assignment needs them present in the event.
                if (eventManager.GetPilot(pilot.ID) == null) eventManager.AddPilot(pilot);
                pilots.Add(pilot);
            }

            var extra = new List<Pilot>();
            foreach (var pilot in pilots)
            {
                // A pilot keeps an earlier channel only if it is still among the chosen seats (or
                // seats are unrestricted) and nothing assigned so far clashes with it; earlier
                // pilots in rv.Pilots order win ties.
                if (previous.TryGetValue(pilot.ID.ToString(), out var seat)
                    && (seats.Count == 0 || seats.Contains(seat)) && !taken(seat))
                    lineup.Add(Tuple.Create(pilot, seat));
                else
                    extra.Add(pilot);
            }
            foreach (var pilot in extra)
            {
                Channel seat = null;
                if (seats.Count > 0)
                    seat = seats.FirstOrDefault(s => !taken(s));
                else
                {
                    var preferred = eventManager.GetChannel(pilot);
                    seat = preferred != null && !taken(preferred)
                        ? preferred : eventChannels.FirstOrDefault(c => !taken(c));
                }
                // Running out of seats is reported as a BracketException so SendReady records it
                // as a per-race problem instead of aborting the whole pass.
                if (seat == null) throw new BracketException("not enough free channels for " + rv.Id + " (" + rv.Pilots.Count + " pilots)");
                lineup.Add(Tuple.Create(pilot, seat));
            }
            // Lineup is built retained pilots first, then the rest, so it is reordered back to
            // rv.Pilots order here; First is safe because every pilot was added exactly once
            // above, or an exception was thrown.
            return pilots.Select(p => lineup.First(x => x.Item1 == p)).ToList();
        }

        private Dictionary<string, Channel> PreviousChannels(StageRecord rec, IRaceFormat f, RaceView current)
        {
            var map = new Dictionary<string, Channel>();
            // The stage's flown races are walked in the order they were flown and later entries
            // overwrite earlier ones, so a pilot's most recent channel wins, whichever bracket
            // (each numbering its rounds from 1) the race was in.
            var flown = Views(f).Where(r => r.Id != current.Id).Select(r => LinkedRace(rec, r.Id))
                .Where(race => race != null && race.Started).OrderBy(race => race.Start);
            foreach (var race in flown)
            {
                foreach (var pc in race.PilotChannelsSafe)
                    if (pc.Pilot != null && pc.Channel != null) map[pc.Pilot.ID.ToString()] = pc.Channel;
            }
            return map;
        }

        /// <summary>
        /// Result-side seeding, in FPVTrackside's terms: the best lap time of
        /// 'laps' consecutive laps for each pilot over the ended races of the
        /// rounds, fastest first. Rounds default to the event's time-trial
        /// rounds, or all ended races when there are none. Laps default to the
        /// event's PB laps.
        /// </summary>
        public class SeedRow
        {
            public Pilot Pilot;
            public TimeSpan? Best;      // null: flew, but no complete 'laps' laps in the rounds
            public int Races;
        }

        public List<SeedRow> Seeding(IList<Round> rounds, int laps, IEnumerable<Pilot> pilots)
        {
            var races = RaceManager.Races.Where(r => r.Ended);
            // Races are filtered to the chosen rounds only when a non-empty list is given; null or
            // empty falls back to the defaults below.
            if (rounds != null && rounds.Count > 0) races = races.Where(r => rounds.Contains(r.Round));
            else
            {
                var timeTrials = races.Where(r => r.Type == EventTypes.TimeTrial).ToList();
                // With no rounds given, time-trial races are used when there are any, otherwise
                // every ended race.
                if (timeTrials.Any()) races = timeTrials;
            }
            var scope = races.ToList();
            // With no lap count given, the event's PB lap setting is used, at least 1.
            if (laps < 1) laps = Math.Max(1, eventManager.Event.PBLaps);

            var rows = new List<SeedRow>();
            foreach (var pilot in pilots)
            {
                TimeSpan? best = null;
                var count = 0;
                foreach (var race in scope.Where(r => r.HasPilot(pilot)))
                {
                    count++;
                    var t = race.GetBestLapsTime(pilot, laps);
                    // Zero and MaxValue from GetBestLapsTime are taken to mean no run of that many
                    // consecutive laps, so they never count as a best time.
                    if (t > TimeSpan.Zero && t != TimeSpan.MaxValue && (best == null || t < best.Value)) best = t;
                }
                rows.Add(new SeedRow { Pilot = pilot, Best = best, Races = count });
            }
            // Clocked first, fastest; then those without 'laps' consecutive laps or races.
            return rows.OrderBy(r => r.Best == null ? 1 : 0)
                .ThenBy(r => r.Best ?? TimeSpan.MaxValue)
                .ThenBy(r => r.Pilot.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
