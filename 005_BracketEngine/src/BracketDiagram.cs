/*
 * Builds display projections of brackets by laying the live bracket, or a qualifier's canonical
 * state, over a simulated full playout, so that future races appear too. Elimination and Qualifier
 * each get a projected Bracket and a map of predicted seats from ProjectLiveOntoSimulated. Finish
 * then derives connectors from the projected rosters, and AugmentConnectorsWithPredicted adds one
 * edge per placeholder. LivePlacements works out in advance which live pilots in each populated
 * race came from which finished source race, so those seats show real names in finish order. A
 * complete bracket, or one whose simulation cannot be built, is shown as a JSON clone with no
 * placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BracketEngine
{
    // A full diagram computed in one call.
    public class BracketProjection
    {
        // The projected bracket.
        public Bracket Projected { get; set; }

        // roundID -> placeholder id -> where the pilot would really
        // come from once the source finishes.
        public Dictionary<string, Dictionary<string, PilotSlot>> PredictedSlots { get; set; }

        // Flow connectors over the projected rosters plus the predicted
        // source→target edges.
        public List<BracketConnector> Connectors { get; set; }
    }

    public static class BracketDiagram
    {
        // Projection for an elimination bracket: the live bracket laid over
        // a fresh simulated playout of its config.
        public static BracketProjection Elimination(Bracket live)
        {
            if (live == null) throw new ArgumentNullException(nameof(live));

            Bracket projected = null;
            Dictionary<string, Dictionary<string, PilotSlot>> ps = null;

            // Only an incomplete bracket is simulated; a complete one skips straight to the clone
            // below, with ps left null.
            if (!live.IsComplete())
            {
                // A bracket that cannot be built leaves nothing to derive,
                // so fall back to the live bracket.
                Bracket simulated = null;
                try { simulated = Bracket.New(live.Config()); } catch (BracketException) { simulated = null; }
                if (simulated != null)
                {
                    // These connectors feed BracketFlow.SlotChart inside ProjectLiveOntoSimulated,
                    // which maps each simulated seat to the source race and rank that fills it.
                    List<BracketConnector> freshConnectors = BracketFlow.Simulate(simulated);
                    projected = ProjectLiveOntoSimulated(
                        simulated, live, freshConnectors, out ps);
                }
            }

            // Reached when the bracket is complete or the simulated bracket could not be built; ps
            // is then null, so Finish adds no predicted edges.
            if (projected == null) projected = CloneBracket(live);
            return Finish(projected, ps);
        }

        // Projection for a qualifier: its canonical state laid over its
        // simulated playout.
        public static BracketProjection Qualifier(Qual live)
        {
            if (live == null) throw new ArgumentNullException(nameof(live));

            BracketConfig cfg = live.Config();
            // The canonical bracket is the live side of the overlay and, for a finished qualifier,
            // what gets cloned below.
            Bracket canonical = Bracket.FromState(cfg, live.State());

            Bracket projected = null;
            Dictionary<string, Dictionary<string, PilotSlot>> ps = null;

            if (!live.IsComplete())
            {
                Bracket advanced = null;
                // Unlike Elimination, the playout comes from the qualifier's own Simulate state,
                // and its connectors are derived from that state rather than returned by a
                // simulation call.
                try { advanced = Bracket.FromState(cfg, live.Simulate()); } catch (BracketException) { advanced = null; }
                if (advanced != null)
                {
                    projected = ProjectLiveOntoSimulated(
                        advanced, canonical, BracketFlow.ConnectorsFromState(advanced), out ps);
                }
            }

            if (projected == null) projected = CloneBracket(canonical);
            return Finish(projected, ps);
        }

        // One qualifier diagram per built main stage, labelled by the stage.
        // A stage whose diagram cannot be built is skipped.
        public static List<(string, BracketProjection)> MainsProgression(Mains live)
        {
            if (live == null) throw new ArgumentNullException(nameof(live));

            var result = new List<(string, BracketProjection)>();
            // Views that are not built or have no qualifier are skipped, so the result can be
            // shorter than the view list but keeps its order.
            foreach (MainView v in Go.Iter(live.MainViews()))
            {
                if (!v.Built || v.Qual == null) continue;
                BracketProjection stage;
                // Only BracketException is caught; any other exception from one stage ends the
                // whole call.
                try { stage = Qualifier(v.Qual); } catch (BracketException) { continue; }
                result.Add((v.Label, stage));
            }

            return result;
        }

        // Connectors from the projected rosters, then the predicted
        // source→target edges folded in.
        static BracketProjection Finish(
            Bracket projected,
            Dictionary<string, Dictionary<string, PilotSlot>> predicted)
        {
            // The projected rosters may already contain `__slot_N__` placeholder names at this
            // point.
            List<BracketConnector> conns = BracketFlow.ConnectorsFromState(projected);
            conns = AugmentConnectorsWithPredicted(conns, predicted);
            return new BracketProjection {
                Projected = projected,
                PredictedSlots = predicted,
                Connectors = conns,
            };
        }

        // JSON round trip. The clone lets the merge mutate freely without
        // touching what the caller still holds.
        static Bracket CloneBracket(Bracket b)
        {
            // The serialize/deserialize pass yields a separate state object, so later edits to the
            // projection do not reach b's state.
            BracketState st = BracketJson.Deserialize<BracketState>(
                BracketJson.Serialize(b.State()));
            return Bracket.FromState(b.Config(), st);
        }

        // On top of the real connectors, add one edge per predicted
        // placeholder from its source race to the race it sits in, merged
        // into an existing from->to edge where there is one.
        public static List<BracketConnector> AugmentConnectorsWithPredicted(
            List<BracketConnector> connectors,
            Dictionary<string, Dictionary<string, PilotSlot>> predictedSlots)
        {
            // With nothing to add, the caller's own list is returned rather than a new one.
            if (predictedSlots == null || predictedSlots.Count == 0) return connectors;

            var connectorsOut = new List<BracketConnector>();
            var edgeByKey = new Dictionary<(string From, string To), BracketConnector>();
            foreach (BracketConnector c in Go.Iter(connectors))
            {
                // A new connector object is made for each input, and edgeByKey indexes them by
                // (from, to); if two inputs share a pair, the later one is the one predicted
                // pilots join.
                var c2 = new BracketConnector { FromId = c.FromId, ToId = c.ToId, Pilots = Go.Copy(c.Pilots) };
                connectorsOut.Add(c2);
                edgeByKey[(c2.FromId, c2.ToId)] = c2;
            }

            var parentOrder = new List<string>(predictedSlots.Keys);
            // Parent races are visited in ordinal BracketFlow.RaceSortKey order, so appended
            // pilots and new edges come out in the same order whatever the dictionary's
            // enumeration order.
            Go.SortStable(parentOrder, (a, b) =>
                string.CompareOrdinal(BracketFlow.RaceSortKey(a), BracketFlow.RaceSortKey(b)) < 0);

            foreach (string parentId in parentOrder)
            {
                Dictionary<string, PilotSlot> slots = predictedSlots[parentId];
                if (slots == null) continue;
                var slotKeys = new List<string>(slots.Keys);
                // Numeric ordering puts `__slot_2__` before `__slot_10__`, which plain ordinal
                // comparison would not.
                Go.SortStable(slotKeys, (a, b) => PlaceholderLess(a, b));
                foreach (string pilot in slotKeys)
                {
                    PilotSlot src = slots[pilot];
                    if (src == null || string.IsNullOrEmpty(src.SourceRaceId)) continue;
                    BracketConnector existing;
                    // Placeholders fed from the same source into the same race share one edge; for
                    // example, `__slot_3__` and `__slot_4__`, both from race A into race B, give
                    // one A→B connector listing both.
                    if (edgeByKey.TryGetValue((src.SourceRaceId, parentId), out existing))
                    {
                        existing.Pilots = Go.Append(existing.Pilots, pilot);
                        continue;
                    }
                    var added = new BracketConnector {
                        FromId = src.SourceRaceId,
                        ToId = parentId,
                        Pilots = new List<string> { pilot },
                    };
                    connectorsOut.Add(added);
                    // Registering the new edge lets later placeholders with the same source and
                    // target merge into it.
                    edgeByKey[(added.FromId, added.ToId)] = added;
                }
            }
            return connectorsOut;
        }

        /// <summary>
        /// Orders by slot number first, then by ordinal text; every non-placeholder name maps to
        /// int.MaxValue, so those names sort after all placeholders.
        /// </summary>
        static bool PlaceholderLess(string a, string b)
        {
            int na = PlaceholderNumber(a), nb = PlaceholderNumber(b);
            if (na != nb) return na < nb;
            return string.CompareOrdinal(a, b) < 0;
        }

        // Just the `__slot_N__` number, or int.MaxValue for anything else.
        static int PlaceholderNumber(string p)
        {
            const string pre = "__slot_", suf = "__";
            // `__slot_12__` passes both affix checks, has length 11 > 9, and its middle "12"
            // parses to 12; `__slot___` fails the length check, and `__slot_x__` fails the parse.
            if (p != null && p.StartsWith(pre, StringComparison.Ordinal) &&
                p.EndsWith(suf, StringComparison.Ordinal) &&
                p.Length > pre.Length + suf.Length &&
                int.TryParse(p.Substring(pre.Length, p.Length - pre.Length - suf.Length),
                    out int n)) return n;
            return int.MaxValue;
        }

        // Lays the live bracket's rosters and results over a freshly
        // simulated one. A seat whose source race has finished gets the
        // real finisher; the others become numbered `__slot_N__`
        // placeholders, recorded in predictedSlots with the source they
        // wait on. Chase-the-ace races are taken from the live bracket only.
        public static Bracket ProjectLiveOntoSimulated(
            Bracket fresh,
            Bracket live,
            List<BracketConnector> freshConnectors,
            out Dictionary<string, Dictionary<string, PilotSlot>> predictedSlots)
        {
            Dictionary<string, Dictionary<string, PilotSlot>> slotChart = BracketFlow.SlotChart(fresh, freshConnectors);
            var freshPilots = new Dictionary<string, List<string>>();
            // Snapshot of each simulated race's seat names, used by LivePlacements and as the seat
            // list for each target, since target.Pilots is replaced below.
            foreach (Race r in Go.Iter(fresh.State().Races)) freshPilots[r.Id] = Go.Copy(r.Pilots);

            var liveById = new Dictionary<string, Race>();
            foreach (Race r in Go.Iter(live.State().Races)) liveById[r.Id] = r;

            predictedSlots = new Dictionary<string, Dictionary<string, PilotSlot>>();
            // The counter runs across the whole bracket, so each placeholder name is unique and N
            // follows race order, then seat order.
            int placeholderCount = 0;
            var placements = new LivePlacements(fresh, live, slotChart, freshPilots);

            foreach (Race target in Go.Iter(fresh.State().Races))
            {
                liveById.TryGetValue(target.Id, out Race real);
                List<string> pilots = null;
                var predicted = new Dictionary<string, PilotSlot>();
                slotChart.TryGetValue(target.Id, out Dictionary<string, PilotSlot> sc);
                freshPilots.TryGetValue(target.Id, out List<string> seats);

                foreach (string seat in Go.Iter(seats))
                {
                    PilotSlot slot = null;
                    // A seat with no chart entry or an empty source takes the live pilot at the
                    // same index (the count of seats already filled) when the live race has that
                    // many pilots; otherwise it keeps the simulated seat name.
                    if (!(sc != null && sc.TryGetValue(seat, out slot)) || slot.SourceRaceId == "")
                    {
                        // No source: keep the live pilot in this seat, if any.
                        string pilot = seat;
                        if (real != null && Go.Len(real.Pilots) > Go.Len(pilots))
                            pilot = real.Pilots[Go.Len(pilots)];
                        pilots = Go.Append(pilots, pilot);
                        continue;
                    }

                    liveById.TryGetValue(slot.SourceRaceId, out Race source);
                    // In a target that already has live pilots, the seat takes the live pilot that
                    // LivePlacements paired with this source and rank.
                    if (placements.Take(target.Id, slot, out string taken))
                    {
                        pilots = Go.Append(pilots, taken);
                    }
                    else if (!placements.TargetPopulated(target.Id) &&
                        LiveFinisherAtRank(source, slot.SourceRank, out string finisher))
                    {
                        pilots = Go.Append(pilots, finisher);
                    }
                    else
                    {
                        // Any other seat, whether its source is unfinished or its populated target
                        // has no match, gets the next placeholder, recorded with the slot it waits
                        // on.
                        placeholderCount++;
                        string placeholder = "__slot_" + Go.Itoa(placeholderCount) + "__";
                        pilots = Go.Append(pilots, placeholder);
                        predicted[placeholder] = slot;
                    }
                }

                // pilots stays null for a race with no seats.
                target.Pilots = pilots;
                if (predicted.Count > 0) predictedSlots[target.Id] = predicted;

                // Results and flags come from the live race when one exists; a race found only in
                // the simulation is shown unfinished with no results but keeps its simulated
                // FinalTarget and IsVoid.
                if (real != null)
                {
                    target.Winners = Go.Copy(real.Winners);
                    target.Losers = Go.Copy(real.Losers);
                    target.IsComplete = real.IsComplete;
                    target.FullPlacement = real.FullPlacement;
                    target.FinalTarget = real.FinalTarget;
                    target.IsVoid = real.IsVoid;
                    // For a finished race with full placement, Pilots holds the finishing order,
                    // so that order replaces the seat-derived roster.
                    if (real.IsComplete && real.FullPlacement && Go.Len(real.Pilots) > 0)
                        target.Pilots = Go.Copy(real.Pilots);
                }
                else
                {
                    target.Winners = null;
                    target.Losers = null;
                    target.IsComplete = false;
                    target.FullPlacement = false;
                }
            }

            // Chase-the-ace races are recognised only by the literal bracket tag "chase-the-ace".
            var liveCtaIds = new HashSet<string>();
            var liveCtaRaces = new List<Race>();
            foreach (Race r in Go.Iter(live.State().Races))
            {
                if (r.Bracket != "chase-the-ace") continue;
                liveCtaIds.Add(r.Id);
                liveCtaRaces.Add(r);
            }

            var races = new List<Race>();
            var kept = new HashSet<string>();
            foreach (Race r in Go.Iter(fresh.State().Races))
            {
                // Simulated chase-the-ace races with no live counterpart are dropped together with
                // their predicted slots, so chase-the-ace races appear only as far as the live
                // bracket has them.
                if (r.Bracket == "chase-the-ace" && !liveCtaIds.Contains(r.Id))
                {
                    predictedSlots.Remove(r.Id);
                    continue;
                }
                races.Add(r);
                kept.Add(r.Id);
            }
            // Live chase-the-ace races missing from the simulation are appended after all
            // simulated races, rebuilt by ProjectedCTARace.
            foreach (Race r in liveCtaRaces)
            {
                if (!kept.Contains(r.Id)) races.Add(ProjectedCTARace(r));
            }

            // The simulated bracket is changed in place and returned; both callers in this file
            // pass a bracket built for this call.
            fresh.State().Races = races;
            return fresh;
        }

        /// <summary>
        /// Copies the live race's fields into a new Race; FromWinnersRound is not among them and
        /// stays 0.
        /// </summary>
        static Race ProjectedCTARace(Race lr)
        {
            return new Race {
                Id = lr.Id,
                Round = lr.Round,
                Pilots = Go.Copy(lr.Pilots),
                Winners = Go.Copy(lr.Winners),
                Losers = Go.Copy(lr.Losers),
                IsComplete = lr.IsComplete,
                IsVoid = lr.IsVoid,
                Bracket = lr.Bracket,
                FinalTarget = lr.FinalTarget,
                FullPlacement = lr.FullPlacement,
            };
        }

        // Pilot who finished a completed race at the 1-based rank.
        public static bool LiveFinisherAtRank(Race r, int rank, out string pilot)
        {
            pilot = "";
            // Returns false with an empty pilot for a null or unfinished race or a rank below 1.
            // For example, rank 3 without full placement, with Winners [A,B] and Losers [C,D],
            // gives i = 2, which is past the winners, so loserIdx = 0 and the result is C.
            if (r == null || rank < 1 || !r.IsComplete) return false;
            {
                int i = rank - 1;
                if (r.FullPlacement && i < Go.Len(r.Pilots)) { pilot = r.Pilots[i]; return true; }
                if (i < Go.Len(r.Winners)) { pilot = r.Winners[i]; return true; }
                {
                    int loserIdx = i - Go.Len(r.Winners);
                    if (loserIdx >= 0 && loserIdx < Go.Len(r.Losers)) { pilot = r.Losers[loserIdx]; return true; }
                }
                return false;
            }
        }

        /// <summary>
        /// Maps each pilot to a 1-based finish rank, taken from Pilots when full placement is set
        /// and otherwise winners first, then losers. A loser already listed among the winners keeps
        /// the winner rank; for example, Winners [A,B] and Losers [C] give A=1, B=2, C=3.
        /// </summary>
        public static Dictionary<string, int> LiveFinishRanks(Race r)
        {
            var rank = new Dictionary<string, int>();
            if (r.FullPlacement && Go.Len(r.Pilots) > 0)
            {
                for (int i = 0; i < r.Pilots.Count; i++) rank[r.Pilots[i]] = i + 1;
                return rank;
            }
            for (int i = 0; i < Go.Len(r.Winners); i++) rank[r.Winners[i]] = i + 1;
            for (int i = 0; i < Go.Len(r.Losers); i++)
            {
                if (!rank.ContainsKey(r.Losers[i])) rank[r.Losers[i]] = Go.Len(r.Winners) + i + 1;
            }
            return rank;
        }

        // For each live-populated target race, the pilots it already holds
        // from each finished source race, ordered by their finish there and
        // indexed by the source ranks its seats wait on.
        internal class LivePlacements
        {
            /// <summary>
            /// Target id → source id → the target's live pilots from that source, in source finish
            /// order.
            /// </summary>
            readonly Dictionary<string, Dictionary<string, List<string>>> byTarget = new Dictionary<string, Dictionary<string, List<string>>>();
            /// <summary>
            /// Target id → source id → a seat's source rank → index into the matching byTarget
            /// list.
            /// </summary>
            readonly Dictionary<string, Dictionary<string, Dictionary<int, int>>> slotIdx = new Dictionary<string, Dictionary<string, Dictionary<int, int>>>();
            /// <summary>
            /// Targets whose live race has at least one pilot; ProjectLiveOntoSimulated uses this
            /// to block direct rank lookups for those targets.
            /// </summary>
            readonly HashSet<string> populated = new HashSet<string>();

            public LivePlacements(
                Bracket fresh,
                Bracket live,
                Dictionary<string, Dictionary<string, PilotSlot>> freshSlotChart,
                Dictionary<string, List<string>> freshPilots)
            {
                var liveById = new Dictionary<string, Race>();
                foreach (Race r in Go.Iter(live.State().Races)) liveById[r.Id] = r;

                foreach (Race t in Go.Iter(fresh.State().Races))
                {
                    // Only targets whose live race already has pilots are indexed.
                    if (!(liveById.TryGetValue(t.Id, out Race tReal) && tReal != null && Go.Len(tReal.Pilots) > 0)) continue;
                    populated.Add(t.Id);

                    freshSlotChart.TryGetValue(t.Id, out Dictionary<string, PilotSlot> sc);
                    freshPilots.TryGetValue(t.Id, out List<string> pilots);
                    var sourceRanks = new Dictionary<string, List<int>>();
                    // Gathers, per source race, the ranks that this target's simulated seats
                    // expect from it.
                    foreach (string p in Go.Iter(pilots))
                    {
                        if (sc != null && sc.TryGetValue(p, out PilotSlot slot) && slot.SourceRaceId != "")
                        {
                            List<int> ranks;
                            if (!sourceRanks.TryGetValue(slot.SourceRaceId, out ranks))
                            {
                                ranks = new List<int>();
                                sourceRanks[slot.SourceRaceId] = ranks;
                            }
                            ranks.Add(slot.SourceRank);
                        }
                    }

                    foreach (var kv in sourceRanks)
                    {
                        Race s;
                        // Sources not yet finished live are skipped, so Take fails for their
                        // seats, and in a populated target those seats become placeholders.
                        if (!(liveById.TryGetValue(kv.Key, out s) && s != null && s.IsComplete)) continue;
                        var rankOf = LiveFinishRanks(s);
                        var finishers = new List<string>();
                        // A pilot of the live target counts as coming from this source when the
                        // source gave them a finish rank.
                        foreach (string pl in tReal.Pilots)
                        {
                            if (rankOf.ContainsKey(pl)) finishers.Add(pl);
                        }
                        if (finishers.Count == 0) continue;

                        Go.SortStable(finishers, (a, b) => rankOf[a] < rankOf[b]);
                        // Ranks and finishers are paired by sorted position, not by exact rank:
                        // seats waiting on ranks 2 and 4, with live finishers ranked 1 and 3, map
                        // rank 2 to index 0 and rank 4 to index 1. Ranks beyond the number of
                        // finishers get no index.
                        var pilotRanks = new List<int>(kv.Value);
                        pilotRanks.Sort();
                        var slotIndex = new Dictionary<int, int>();
                        for (int i = 0; i < pilotRanks.Count; i++)
                        {
                            if (i < finishers.Count) slotIndex[pilotRanks[i]] = i;
                        }
                        Dictionary<string, List<string>> roll;
                        if (!byTarget.TryGetValue(t.Id, out roll))
                        {
                            roll = new Dictionary<string, List<string>>();
                            byTarget[t.Id] = roll;
                            slotIdx[t.Id] = new Dictionary<string, Dictionary<int, int>>();
                        }
                        roll[kv.Key] = finishers;
                        slotIdx[t.Id][kv.Key] = slotIndex;
                    }
                }
            }

            /// <summary>
            /// Returns false when the target, source or rank has no recorded index; otherwise
            /// returns the live pilot paired with that rank.
            /// </summary>
            public bool Take(string target, PilotSlot slot, out string pilot)
            {
                pilot = "";
                Dictionary<string, Dictionary<int, int>> rows;
                Dictionary<int, int> si;
                int idx;
                if (!slotIdx.TryGetValue(target, out rows) || !rows.TryGetValue(slot.SourceRaceId, out si) || !si.TryGetValue(slot.SourceRank, out idx))
                    return false;
                pilot = byTarget[target][slot.SourceRaceId][idx];
                return true;
            }

            public bool TargetPopulated(string target) => populated.Contains(target);
        }
    }

    /// <summary>
    /// An edge between two races and the pilots it carries; AugmentConnectorsWithPredicted can add
    /// placeholder names to Pilots.
    /// </summary>
    public class BracketConnector
    {
        public string FromId { get; set; } = "";
        public string ToId { get; set; } = "";
        public List<string> Pilots { get; set; }
    }

    /// <summary>
    /// Where a seat is filled from: a source race and a 1-based finish rank there, with an empty
    /// SourceRaceId meaning the seat has no source.
    /// </summary>
    public class PilotSlot
    {
        public string SourceRaceId { get; set; } = "";
        public int SourceRank { get; set; }
    }

    public class PredictedSlot
    {
        public string SourceRaceId { get; set; } = "";
        public int SourceRank { get; set; }
        public string Label { get; set; } = "";
    }
}
