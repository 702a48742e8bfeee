/*
 * Works out how pilots flow between races and turns that into predicted slot labels such as
 * "race-3 · 2nd". Simulate plays a throwaway bracket forward, always advancing the best seeds, and
 * records which pilots each result moved into which race. SlotChart then gives each destination
 * race's pilots a source race and finishing rank. PredictedSlots runs both on a fresh copy of the
 * live bracket's config and keeps only rounds whose race counts match the live state.
 * ConnectorsFromState instead links each pilot to their latest earlier-round race in the real
 * state. Helper functions supply seed ranks, numeric-aware sort keys and short ordinals.
 */
using System;
using System.Collections.Generic;

namespace BracketEngine;

public static class BracketFlow
{
    /// <summary>
    /// Returns a lookup from pilot name to its zero-based position in the configured PilotNames,
    /// e.g. names [A,B,C] give B → 1. If a name repeats, the later index wins. Null or unknown
    /// names get 1 &lt;&lt; 30, so they sort after every seeded pilot.
    /// </summary>
    public static Func<string, int> SeedRanks(Bracket b)
    {
        var rank = new Dictionary<string, int>();
        var names = b.Config().PilotNames;
        for (int i = 0; i < Go.Len(names); i++)
            rank[names[i]] = i;
        return name =>
        {
            if (name != null && rank.TryGetValue(name, out var r))
                return r;
            return 1 << 30;
        };
    }

    /// <summary>
    /// Maps destination race id to pilot name to PilotSlot, the source race and 1-based finishing
    /// rank the pilot came from. The connectors usually come from Simulate on the same bracket.
    /// </summary>
    public static Dictionary<string, Dictionary<string, PilotSlot>> SlotChart(Bracket b, List<BracketConnector> connectors)
    {
        var chart = new Dictionary<string, Dictionary<string, PilotSlot>>();
        var seedRank = SeedRanks(b);
        var st = b.State();
        var byId = new Dictionary<string, Race>();
        foreach (var r in Go.Iter(st.Races)) byId[r.Id] = r;
        foreach (var c in Go.Iter(connectors))
        {
            // Connectors whose source race is not in the state are skipped.
            if (!byId.TryGetValue(c.FromId, out var fromRace) || fromRace == null) continue;
            byId.TryGetValue(c.ToId, out var toRace);
            // Links between two chase-the-ace heats are not charted here, so later heats can take
            // the first heat's slots in the block below.
            if (toRace != null && fromRace.Bracket == "chase-the-ace" && toRace.Bracket == "chase-the-ace")
                continue;
            var rankOf = new Dictionary<string, int>();
            // Only a complete race with full placement ranks every pilot by Pilots order.
            // Otherwise winners keep their order and losers follow by seed.
            if (fromRace.IsComplete && fromRace.FullPlacement)
            {
                for (int i = 0; i < Go.Len(fromRace.Pilots); i++) rankOf[fromRace.Pilots[i]] = i + 1;
            }
            else
            {
                // Example: winners [A,B] and losers [D,C], with C seeded ahead of D, give A=1,
                // B=2, C=3, D=4.
                for (int i = 0; i < Go.Len(fromRace.Winners); i++) rankOf[fromRace.Winners[i]] = i + 1;
                var byS = new List<string>(Go.Iter(fromRace.Losers));
                Go.SortStable(byS, (x, y) => seedRank(x) < seedRank(y));
                var n0 = Go.Len(fromRace.Winners);
                for (int i = 0; i < byS.Count; i++) rankOf[byS[i]] = n0 + i + 1;
            }
            if (!chart.TryGetValue(c.ToId, out var slots))
            {
                slots = new Dictionary<string, PilotSlot>();
                chart[c.ToId] = slots;
            }
            foreach (var name in Go.Iter(c.Pilots))
            {
                // A connector pilot missing from the source race's ranking gets rank 0.
                rankOf.TryGetValue(name, out var rk);
                // When several connectors feed the same race and pilot, the later connector
                // overwrites the slot.
                slots[name] = new PilotSlot { SourceRaceId = c.FromId, SourceRank = rk };
            }
        }

        // Give every later Chase-the-Ace heat the first heat's slots for the
        // pilots it does not have a slot for yet.
        var ace = "";
        // The first chase-the-ace race in state order serves as the reference heat.
        foreach (var r in Go.Iter(st.Races))
        {
            if (r.Bracket == "chase-the-ace")
            {
                ace = r.Id;
                break;
            }
        }
        if (ace != "")
        {
            chart.TryGetValue(ace, out var aceSlots);
            foreach (var r in Go.Iter(st.Races))
            {
                if (r.Bracket != "chase-the-ace" || r.Id == ace) continue;
                if (!chart.TryGetValue(r.Id, out var slots))
                {
                    slots = new Dictionary<string, PilotSlot>();
                    chart[r.Id] = slots;
                }
                foreach (var name in Go.Iter(r.Pilots))
                {
                    // Slots already set from connectors take precedence over the copied first-heat
                    // slot.
                    if (slots.ContainsKey(name)) continue;
                    if (aceSlots != null && aceSlots.TryGetValue(name, out var ps))
                        slots[name] = ps;
                }
            }
        }

        return chart;
    }

    /// <summary>
    /// Returns the 1-based rank-th finisher of src, or "" when src is null, rank is below 1 or the
    /// rank is out of range. Without full placement the ranks run through the winners first, then
    /// the losers. The losers are seed-sorted only when seedRank is given, so winners [A,B] with
    /// losers [C,D] give C for rank 3.
    /// </summary>
    public static string NthPlaceFinisher(Race src, int rank, Func<string, int>? seedRank)
    {
        if (src == null || rank < 1) return "";
        if (src.FullPlacement)
        {
            if (rank - 1 < Go.Len(src.Pilots)) return src.Pilots[rank - 1];
            return "";
        }
        if (rank - 1 < Go.Len(src.Winners)) return src.Winners[rank - 1];
        var losers = new List<string>(Go.Iter(src.Losers));
        if (seedRank != null) Go.SortStable(losers, (x, y) => seedRank(x) < seedRank(y));
        var idx = rank - 1 - Go.Len(src.Winners);
        if (idx >= 0 && idx < losers.Count) return losers[idx];
        return "";
    }

    /// <summary>
    /// Mutates b by selecting winners race after race, so callers pass a disposable bracket. It
    /// returns the pilot movements as connectors sorted by source and destination id.
    /// </summary>
    public static List<BracketConnector> Simulate(Bracket b)
    {
        var edges = new Dictionary<(string, string), BracketConnector>();
        var seedRank = SeedRanks(b);

        // The guard caps the loop at 4000 race results. The loop also ends when no playable race
        // is left or SelectWinners throws.
        for (int guard = 0; guard < 4000; guard++)
        {
            // Picks the incomplete race with pilots that has the lowest round. Ties go to the
            // smaller RaceSortKey, so "race-2" is played before "race-10".
            Race? pick = null;
            foreach (var r in Go.Iter(b.State().Races))
            {
                if (r.IsComplete || Go.Len(r.Pilots) == 0) continue;
                if (pick == null || r.Round < pick.Round ||
                    (r.Round == pick.Round && string.CompareOrdinal(RaceSortKey(r.Id), RaceSortKey(pick.Id)) < 0))
                    pick = r;
            }
            if (pick == null) break;
            var need = b.ExpectedWinnersCount(pick);
            // The expected winner count is capped at the number of pilots in the race.
            if (need > pick.Pilots.Count) need = pick.Pilots.Count;
            var sorted = new List<string>(pick.Pilots);
            Go.SortStable(sorted, (x, y) => seedRank(x) < seedRank(y));
            var chosen = sorted.GetRange(0, need);
            var before = new HashSet<string>(pick.Pilots);
            // Each other race's pilot set is captured before the result, so afterwards only newly
            // placed pilots count as movements.
            var otherBefore = new Dictionary<string, HashSet<string>>();
            foreach (var r in Go.Iter(b.State().Races))
                if (r.Id != pick.Id) otherBefore[r.Id] = new HashSet<string>(Go.Iter(r.Pilots));
            try
            {
                b.SelectWinners(pick.Id, chosen);
            }
            catch (BracketException)
            {
                break;
            }
            foreach (var r in Go.Iter(b.State().Races))
            {
                if (r.Id == pick.Id) continue;
                otherBefore.TryGetValue(r.Id, out var prevSet);
                foreach (var name in Go.Iter(r.Pilots))
                {
                    if (prevSet != null && prevSet.Contains(name)) continue;
                    // Only pilots who raced in the picked race are attributed to it. Pilots who
                    // appear elsewhere from other sources are ignored.
                    if (!before.Contains(name)) continue;
                    var ek = (pick.Id, r.Id);
                    if (!edges.TryGetValue(ek, out var conn))
                    {
                        conn = new BracketConnector { FromId = pick.Id, ToId = r.Id };
                        edges[ek] = conn;
                    }
                    conn.Pilots = Go.Append(conn.Pilots, name);
                }
            }
        }

        // Link pilots without a connector to the latest earlier race they won
        var st = b.State();
        // Collects, per destination race, the pilots that already have an incoming connector.
        var have = new Dictionary<string, HashSet<string>>();
        foreach (var c in edges.Values)
        {
            if (!have.TryGetValue(c.ToId, out var hs))
            {
                hs = new HashSet<string>();
                have[c.ToId] = hs;
            }
            foreach (var p in Go.Iter(c.Pilots)) hs.Add(p);
        }
        foreach (var r in Go.Iter(st.Races))
        {
            foreach (var name in Go.Iter(r.Pilots))
            {
                if (have.TryGetValue(r.Id, out var fin) && fin.Contains(name))
                    continue;
                Race? src = null;
                foreach (var sr in Go.Iter(st.Races))
                {
                    if (!sr.IsComplete || sr.Id == r.Id) continue;
                    // A source must be a completed race in a strictly earlier round that the pilot
                    // won. The highest such round is kept, and on equal rounds the first in state
                    // order stays.
                    if (sr.Round >= r.Round) continue;
                    var won = false;
                    foreach (var w in Go.Iter(sr.Winners))
                    {
                        if (w == name)
                        {
                            won = true;
                            break;
                        }
                    }
                    if (won)
                    {
                        if (src == null || sr.Round > src.Round) src = sr;
                    }
                }
                if (src != null)
                {
                    var ek = (src.Id, r.Id);
                    if (!edges.TryGetValue(ek, out var conn))
                    {
                        conn = new BracketConnector { FromId = src.Id, ToId = r.Id };
                        edges[ek] = conn;
                    }
                    conn.Pilots = Go.Append(conn.Pilots, name);
                    if (!have.TryGetValue(r.Id, out fin))
                    {
                        fin = new HashSet<string>();
                        have[r.Id] = fin;
                    }
                    fin.Add(name);
                }
            }
        }

        // Connectors come back in order of source id, then destination id, independent of
        // dictionary order.
        return SortConnectors(edges.Values);
    }

    /// <summary>
    /// Builds new connector objects that carry the same Pilots lists. They are stably sorted by
    /// FromId, then ToId, using ordinal comparison.
    /// </summary>
    static List<BracketConnector> SortConnectors(IEnumerable<BracketConnector> edges)
    {
        var list = new List<BracketConnector>();
        foreach (var c in edges) list.Add(new BracketConnector { FromId = c.FromId, ToId = c.ToId, Pilots = c.Pilots });
        Go.SortStable(list, (x, y) =>
        {
            if (x.FromId != y.FromId) return string.CompareOrdinal(x.FromId, y.FromId) < 0;
            return string.CompareOrdinal(x.ToId, y.ToId) < 0;
        });
        return list;
    }

    /// <summary>
    /// Rebuilds connectors from the current state alone. Each pilot in a race is linked to the race
    /// they were in with the highest round strictly below it, and results and completion are not
    /// checked. Pilots with no earlier race, such as first-round seeds, get no connector.
    /// </summary>
    public static List<BracketConnector> ConnectorsFromState(Bracket b)
    {
        var st = b.State();
        var idx = new Dictionary<(string, string), BracketConnector>();
        var pilotRacesByRound = new Dictionary<string, List<(string id, int round)>>();
        foreach (var r in Go.Iter(st.Races))
            foreach (var name in Go.Iter(r.Pilots))
            {
                if (!pilotRacesByRound.TryGetValue(name, out var lst))
                {
                    lst = new List<(string, int)>();
                    pilotRacesByRound[name] = lst;
                }
                lst.Add((r.Id, r.Round));
            }
        foreach (var r in Go.Iter(st.Races))
        {
            foreach (var name in Go.Iter(r.Pilots))
            {
                var fromId = "";
                var best = -1;
                // Every pilot has an entry here because the map was built from the same races. On
                // equal rounds the first race in state order is kept, since the comparison is
                // strict.
                foreach (var hist in pilotRacesByRound[name])
                {
                    if (hist.round < r.Round && hist.round > best)
                    {
                        best = hist.round;
                        fromId = hist.id;
                    }
                }
                if (fromId == "") continue;
                var key = (fromId, r.Id);
                if (!idx.TryGetValue(key, out var c))
                {
                    c = new BracketConnector { FromId = fromId, ToId = r.Id };
                    idx[key] = c;
                }
                c.Pilots = Go.Append(c.Pilots, name);
            }
        }
        return SortConnectors(idx.Values);
    }

    internal static bool HasLosersRaces(List<Race> races)
    {
        foreach (var r in Go.Iter(races))
            if (r.Bracket == "losers") return true;
        return false;
    }

    /// <summary>
    /// True when any losers race has a positive FromWinnersRound.
    /// </summary>
    internal static bool AnyLosersRoundStamped(List<Race> races)
    {
        foreach (var r in Go.Iter(races))
            if (r.Bracket == "losers" && r.FromWinnersRound > 0) return true;
        return false;
    }

    /// <summary>
    /// Predicts each race's slot labels by simulating a fresh bracket built from b's config.
    /// Returns null when that bracket cannot be built. Results are keyed by the simulated race ids.
    /// </summary>
    public static Dictionary<string, List<PredictedSlot>>? PredictedSlots(Bracket b)
    {
        var cfg = b.Config();
        Bracket sim;
        try
        {
            sim = Bracket.New(cfg);
        }
        catch (BracketException)
        {
            return null;
        }
        var edges = Simulate(sim);
        var chart = SlotChart(sim, edges);

        // Counts live races per (bracket, round). A simulated round is predicted only when the
        // live state has the same number of races in it.
        var frozenRounds = new Dictionary<(string bracket, int round), int>();
        foreach (var r in Go.Iter(b.State().Races))
        {
            frozenRounds.TryGetValue((r.Bracket, r.Round), out var c);
            frozenRounds[(r.Bracket, r.Round)] = c + 1;
        }
        var simRounds = new Dictionary<(string bracket, int round), int>();
        foreach (var r in Go.Iter(sim.State().Races))
        {
            simRounds.TryGetValue((r.Bracket, r.Round), out var c);
            simRounds[(r.Bracket, r.Round)] = c + 1;
        }
        // When the live losers races carry no FromWinnersRound but the simulated ones do, only
        // winners-bracket races are predicted.
        var exemptSparseLosers = HasLosersRaces(b.State().Races)
            && !AnyLosersRoundStamped(b.State().Races)
            && AnyLosersRoundStamped(sim.State().Races);

        var out2 = new Dictionary<string, List<PredictedSlot>>();
        foreach (var r in Go.Iter(sim.State().Races))
        {
            if (exemptSparseLosers && r.Bracket != "winners")
                continue;
            frozenRounds.TryGetValue((r.Bracket, r.Round), out var frozen);
            simRounds.TryGetValue((r.Bracket, r.Round), out var simCount);
            if (frozen != simCount)
                continue;
            chart.TryGetValue(r.Id, out var slots);
            var list = new List<PredictedSlot>();
            foreach (var name in Go.Iter(r.Pilots))
            {
                // A pilot with a charted source gets a label such as "race-3 · 2nd". Any other
                // pilot gets "Seed " plus the name.
                if (slots != null && slots.TryGetValue(name, out var ps) && ps.SourceRaceId != "")
                    list.Add(new PredictedSlot
                    {
                        SourceRaceId = ps.SourceRaceId,
                        SourceRank = ps.SourceRank,
                        Label = ps.SourceRaceId + " · " + PosOrdinalShort(ps.SourceRank),
                    });
                else
                    list.Add(new PredictedSlot { Label = "Seed " + name });
            }
            out2[r.Id] = list;
        }
        return out2;
    }

    /// <summary>
    /// Zero-pads a numeric suffix after the last dash to six digits, so ordinal comparison orders
    /// numbers correctly: "race-10" becomes "race-000010" and sorts after "race-000009". Ids with
    /// no dash, a trailing dash or a suffix Go.Atoi rejects are returned unchanged.
    /// </summary>
    public static string RaceSortKey(string id)
    {
        var dash = id.LastIndexOf('-');
        if (dash < 0 || dash == id.Length - 1) return id;
        if (!Go.Atoi(id.Substring(dash + 1), out var n)) return id;
        return id.Substring(0, dash) + "-" + FormatPadded(n);
    }

    static string FormatPadded(int n)
    {
        return Go.Itoa(n).PadLeft(6, '0');
    }

    /// <summary>
    /// Appends the English ordinal suffix. 11–13 in the last two digits always take "th", so 11
    /// gives "11th" and 112 gives "112th", while 21 gives "21st" and 2 gives "2nd".
    /// </summary>
    public static string PosOrdinalShort(int n)
    {
        var mod100 = n % 100;
        if (mod100 >= 11 && mod100 <= 13) return Go.Itoa(n) + "th";
        switch (n % 10)
        {
            case 1:
                return Go.Itoa(n) + "st";
            case 2:
                return Go.Itoa(n) + "nd";
            case 3:
                return Go.Itoa(n) + "rd";
            default:
                return Go.Itoa(n) + "th";
        }
    }
}
