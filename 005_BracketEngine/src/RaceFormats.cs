using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BracketEngine;

// RaceFormats is the operator-facing menu of event shapes. The operator picks a
// kind, and the matching IRaceFormat is built from its config or rebuilt from
// its saved state.
//
// The kinds:
//   elimination      — elimination bracket
//   ladder           — sequential N-pilot ladder, one champion at the end
//   mains            — A / B / C / Rookie style mains
//   qualifier        — single qualifying race; no bracket (stage 1)
//   mainsprogression — stage 2: mains-style divisions from ranked pilot lists
//
// An empty kind means "elimination", so events saved before kinds existed still
// obtain a bracket exactly as before. An unknown kind is an error.
public static class RaceFormats
{
    // Create builds a fresh race format of the named kind from its config. An
    // empty kind defaults to elimination; an unknown kind throws.
    public static IRaceFormat Create(string kind, FormatConfig cfg)
    {
        // A null kind is treated like an empty one, so it also falls through to elimination.
        switch (kind ?? "")
        {
            case "elimination": case "": return EliminationFormat.New(cfg);
            case "ladder": return LadderFormat.New(cfg);
            case "mains": return MainsFormat.New(cfg);
            case "qualifier": return QualifierFormat.New(cfg);
            case "mainsprogression": return MainsProgressionFormat.New(cfg);
        }
        throw new BracketException("raceformat: unknown format " + Go.Quote(kind));
    }

    // FromState rebuilds a format of the named kind from its saved state JSON.
    public static IRaceFormat FromState(string kind, FormatConfig cfg, string stateJson)
    {
        switch (kind ?? "")
        {
            case "elimination": case "": return EliminationFormat.FromState(cfg, stateJson);
            case "ladder": return LadderFormat.FromState(cfg, stateJson);
            case "mains": return MainsFormat.FromState(cfg, stateJson);
            case "qualifier": return QualifierFormat.FromState(cfg, stateJson);
            case "mainsprogression": return MainsProgressionFormat.FromState(cfg, stateJson);
        }
        throw new BracketException("raceformat: unknown format " + Go.Quote(kind));
    }

    // FinalOrdering returns the end-of-event standings: the format's own standings
    // (each pilot once), then every other pilot who raced, ordered by the latest
    // round reached and then by seed, marked as tied. Ranks are renumbered 1..n.
    public static IReadOnlyList<Standing> FinalOrdering(IRaceFormat f, IDictionary<string, int> seeds)
    {
        IReadOnlyList<Standing> st = f.Standings();
        // A pilot listed more than once in the format's standings keeps only their first row. The
        // rank stored here is replaced in the renumbering below.
        HashSet<string> seen = new HashSet<string>();
        List<Standing> final = new List<Standing>();
        foreach (Standing s in Go.Iter(st))
        {
            if (!seen.Contains(s.Pilot))
            {
                seen.Add(s.Pilot);
                final.Add(new Standing { Rank = s.Rank, Pilot = s.Pilot, Detail = s.Detail, Tied = s.Tied });
            }
        }
        Dictionary<string, int> lastRound = new Dictionary<string, int>();
        List<string> order = new List<string>();
        foreach (RaceView rv in f.Races())
        {
            foreach (string p in Go.Iter(rv.Pilots))
            {
                // order records each pilot once, the first time they appear in any race. lastRound
                // keeps the highest round seen for that pilot, starting from 0.
                if (!lastRound.TryGetValue(p, out int r))
                {
                    order.Add(p);
                    r = 0;
                    lastRound[p] = 0;
                }
                if (rv.Round > r)
                    lastRound[p] = rv.Round;
            }
        }
        List<string> rest = new List<string>();
        foreach (string pil in order)
            if (!seen.Contains(pil))
                rest.Add(pil);
        // seeds may be null. Then every pilot gets the same fallback seed, and the stable sort
        // keeps the order in which each pilot first appeared in a race.
        Func<string, int> seedOf = p => seeds != null && seeds.TryGetValue(p, out int sd) ? sd : 1 << 30;
        // Unlike a comparison that returns an int, this returns "a sorts before b": a higher last
        // round ranks first, and within the same round a lower seed ranks first. Pilots with no
        // seed get 1<<30, so they go after every seeded pilot.
        Go.SortStable(rest, (a, b) => lastRound[a] != lastRound[b] ? lastRound[a] > lastRound[b] : seedOf(a) < seedOf(b));
        // Every pilot placed by this pass is marked tied with no detail. Their position comes only
        // from the sort above, not from a result.
        foreach (string pil in rest)
            final.Add(new Standing { Pilot = pil, Tied = true });
        // Ranks are rewritten to positions 1..n across both groups, so gaps or duplicate ranks
        // from the format never reach the final list.
        for (int i = 0; i < final.Count; i++)
            final[i].Rank = i + 1;
        return final;
    }
}

internal static class FormatUtil
{
    // TrimNames returns the non-blank, trimmed names in a fresh list. Blank
    // entries are dropped outright.
    public static List<string> TrimNames(List<string> names)
    {
        List<string> clean = new List<string>();
        foreach (string n in Go.Iter(names))
        {
            string t = Go.TrimSpace(n);
            if (t != "")
                clean.Add(t);
        }
        return clean;
    }

    // SamePilotSet returns null when placement is exactly a permutation of pilots,
    // otherwise the reason it is not.
    public static string SamePilotSet(List<string> pilots, IList<string> placement)
    {
        // The count is checked first so that the multiset walk below only has to catch pilots that
        // don't belong. For example, with pilots [a,b] and placement [a,a], the counts match, and
        // the second a is caught when its count hits 0.
        if ((placement == null ? 0 : placement.Count) != Go.Len(pilots))
            return "must rank every pilot in the race";
        Dictionary<string, int> counts = new Dictionary<string, int>();
        foreach (string p in Go.Iter(pilots))
        {
            counts.TryGetValue(p, out int c);
            counts[p] = c + 1;
        }
        foreach (string p in Go.Iter(placement))
        {
            if (!counts.TryGetValue(p, out int c) || c == 0)
                return "contains a pilot not in the race: " + p;
            counts[p] = c - 1;
        }
        return null;
    }

    // RemoveAll removes up to len(drop) occurrences from src, honoring
    // duplicates.
    public static List<string> RemoveAll(List<string> src, List<string> drop)
    {
        // With nothing to drop, the same list instance comes back, not a copy.
        if (Go.Len(drop) == 0)
            return src;
        Dictionary<string, int> want = new Dictionary<string, int>();
        foreach (string d in drop)
        {
            want.TryGetValue(d, out int c);
            want[d] = c + 1;
        }
        List<string> outList = null;
        foreach (string p in Go.Iter(src))
        {
            // Each name in drop removes at most as many matching entries as it was listed,
            // starting from the front of src. For example, src [x,y,x] with drop [x] gives [y,x].
            if (want.TryGetValue(p, out int c) && c > 0)
            {
                want[p] = c - 1;
                continue;
            }
            outList = Go.Append(outList, p);
        }
        // A non-null src always yields a non-null list, even when every entry was removed. A null
        // src with a non-empty drop yields null.
        if (outList == null && src != null)
            outList = new List<string>();
        return outList;
    }
}

// LadderState is the ladder's persisted shape. StateJson produces it; RestoreState
// expects it.
public class LadderState
{
    [JsonProperty("races")] public List<LadderRace> Races { get; set; }
    [JsonProperty("pilotsPerRace")] public int PilotsPerRace { get; set; }
    [JsonProperty("advance")] public int Advance { get; set; }
}

public class LadderRace
{
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("round")] public int Round { get; set; }
    [JsonProperty("pilots")] public List<string> Pilots { get; set; }
    [JsonProperty("winners")] public List<string> Winners { get; set; }
    [JsonProperty("losers")] public List<string> Losers { get; set; }
    [JsonProperty("isComplete")] public bool IsComplete { get; set; }
    [JsonProperty("fullPlacement")] public bool FullPlacement { get; set; }
}

// LadderFormat is a sequential pilot ladder. If the whole roster fits into one
// race of N, that single race is the ladder. Otherwise the first race takes the
// last N pilots of the roster, and every later race takes up to N-advance fresh
// pilots, working toward the front of the roster, and is joined by the top
// `advance` finishers of the race before it. The final race crowns a single
// winner: the champion.
//
// ApplyPlacement marks one race done, splits its finishers into winners and
// losers and, unless it is the final, appends the winners to the next race's
// pilot list.
public class LadderFormat : IRaceFormat
{
    private LadderState state;

    private LadderFormat(LadderState state) { this.state = state; }

    public static LadderFormat New(FormatConfig cfg)
    {
        List<string> names = FormatUtil.TrimNames(cfg.PilotNames);
        int n = cfg.PilotsPerRace, advance = cfg.PilotsToAdvance;
        // These checks keep advance between 1 and n-1. That guarantees each later race takes at
        // least one fresh pilot, so the loop below always ends.
        if (names.Count < 2) throw new BracketException("ladder: need at least 2 pilots");
        if (n < 2 || n > 8) throw new BracketException("ladder: pilotsPerRace must be between 2 and 8");
        if (advance < 1 || advance >= n) throw new BracketException("ladder: pilotsToAdvance must be ≥1 and < pilotsPerRace");

        int total = names.Count;
        LadderState st = new LadderState { PilotsPerRace = n, Advance = advance };
        int round = 0;

        // When the whole roster fits in one race, that race is also the final, and it crowns the
        // champion directly.
        if (total <= n)
        {
            round++;
            st.Races = Go.Append(st.Races, new LadderRace { Id = "LR" + Go.Itoa(round), Round = round, Pilots = Go.Copy(names) });
            return new LadderFormat(st);
        }

        // Worked example with 10 pilots, n=4, advance=2. Race 1 takes names[6..9]. Each later race
        // takes up to 2 fresh pilots: race 2 takes [4,5], race 3 takes [2,3] and race 4 takes
        // [0,1]. So the front of the roster races last.
        int remaining = total - n;
        round++;
        st.Races = Go.Append(st.Races, new LadderRace { Id = "LR" + Go.Itoa(round), Round = round, Pilots = Go.Copy(names.GetRange(total - n, n)) });

        while (remaining > 0)
        {
            // Every race after the first gets n-advance fresh pilots, plus the advance winners who
            // arrive later, so it fills exactly n seats. The last race can be short when fewer
            // pilots remain.
            int newCount = n - advance;
            if (newCount > remaining) newCount = remaining;
            List<string> races = Go.Copy(names.GetRange(remaining - newCount, newCount));
            remaining -= newCount;
            round++;
            st.Races = Go.Append(st.Races, new LadderRace { Id = "LR" + Go.Itoa(round), Round = round, Pilots = races });
        }
        return new LadderFormat(st);
    }

    public static LadderFormat FromState(FormatConfig cfg, string raw)
    {
        // With no saved state, a fresh ladder is built from the config, and an empty config throws
        // just as it does in New.
        if (string.IsNullOrEmpty(raw))
            return New(cfg);
        return new LadderFormat(Decode(raw));
    }

    private static LadderState Decode(string raw)
    {
        LadderState st;
        try { st = BracketJson.Deserialize<LadderState>(raw); }
        catch (JsonException ex) { throw new BracketException(ex.Message); }
        // JSON "null" decodes to an empty state with no races. In that case Champion returns ""
        // and the event is never complete.
        return st ?? new LadderState();
    }

    public string Kind { get { return "ladder"; } }
    public string LayoutKind { get { return "ladder-grid"; } }

    public LadderState State() { return state; }

    public string StateJson() { return BracketJson.Serialize(state); }

    public void RestoreState(string raw) { state = Decode(raw); }

    private int RaceIndex(string id)
    {
        for (int i = 0; i < Go.Len(state.Races); i++)
            if (state.Races[i].Id == id)
                return i;
        return -1;
    }

    private bool IsFinal(int idx) { return idx == Go.Len(state.Races) - 1; }

    private int AdvanceCount(int idx)
    {
        // The final race always advances exactly one pilot, the champion, whatever the configured
        // advance is.
        if (IsFinal(idx))
            return 1;
        return state.Advance;
    }

    // Ready reports whether race idx has its pilots (every race but the first is
    // joined by the winners of the race it follows, so it's ready once that race is done).
    private bool Ready(int idx)
    {
        return idx == 0 || state.Races[idx - 1].IsComplete;
    }

    public IReadOnlyList<RaceView> Races()
    {
        List<RaceView> views = new List<RaceView>();
        for (int i = 0; i < Go.Len(state.Races); i++)
        {
            LadderRace r = state.Races[i];
            string label = "Ladder Bout " + Go.Itoa(r.Round);
            if (IsFinal(i))
                label = "Final";
            RaceView v = new RaceView
            {
                Id = r.Id, Round = r.Round, GroupLabel = label, Title = label,
                Pilots = Go.Copy(r.Pilots), Winners = Go.Copy(r.Winners), Losers = Go.Copy(r.Losers),
                IsComplete = r.IsComplete, FullPlacement = r.FullPlacement,
                ExpectedWinners = AdvanceCount(i),
            };
            // Only finished races get an edit flag. An unfinished race after an incomplete one is
            // shown as locked, naming the race it depends on.
            if (r.IsComplete)
            {
                v.CanEdit = CanEditRace(r.Id, out _);
            }
            else if (!Ready(i))
            {
                v.Locked = true;
                v.LockedReason = "waiting on " + state.Races[i - 1].Id;
            }
            views.Add(v);
        }
        return views;
    }

    public void ApplyPlacement(string raceId, IList<string> placement)
    {
        int idx = RaceIndex(raceId);
        if (idx < 0) throw new BracketException("ladder: race " + raceId + " not found");
        LadderRace r = state.Races[idx];
        if (r.IsComplete) throw new BracketException("ladder: race " + raceId + " already complete (use edit)");
        if (!Ready(idx)) throw new BracketException("ladder: race " + raceId + " is waiting on upstream pilots");
        string err = FormatUtil.SamePilotSet(r.Pilots, placement);
        if (err != null) throw new BracketException("ladder: " + raceId + " placement " + err);

        // The race's pilot list is replaced by the finish order. Standings reads the final's
        // Pilots as its finishing order, so this ordering matters.
        r.Pilots = Go.Copy(placement);
        r.FullPlacement = true;
        int advance = AdvanceCount(idx);
        int count = placement == null ? 0 : placement.Count;
        // This clamp only matters when a race has fewer finishers than the advance count. Such a
        // race then has no losers.
        if (advance > count)
            advance = count;
        List<string> winners = new List<string>(), losers = new List<string>();
        for (int i = 0; i < count; i++)
            if (i < advance) winners.Add(placement[i]); else losers.Add(placement[i]);
        r.Winners = Go.Copy(winners);
        r.Losers = Go.Copy(losers);
        r.IsComplete = true;

        // Feed the next race: its pilot list grows by this race's winners.
        if (!IsFinal(idx))
        {
            LadderRace next = state.Races[idx + 1];
            // Winners are appended after the fresh pilots already seeded into the next race. Edit
            // and reset must undo exactly this append.
            next.Pilots = Go.Append(next.Pilots, r.Winners);
        }
    }

    // CanEditRace refuses once the next bout has already been run.
    public bool CanEditRace(string raceId, out string reason)
    {
        int idx = RaceIndex(raceId);
        if (idx < 0) { reason = "race not found"; return false; }
        if (!state.Races[idx].IsComplete) { reason = ""; return true; }
        // Editing is blocked once the downstream race has a result, because changing winners would
        // alter that race's field after it has already run.
        if (!IsFinal(idx) && state.Races[idx + 1].IsComplete)
        {
            reason = "the next bout has already been run";
            return false;
        }
        reason = "";
        return true;
    }

    public void EditRace(string raceId, IList<string> placement)
    {
        int idx = RaceIndex(raceId);
        if (idx < 0) throw new BracketException("ladder: race " + raceId + " not found");
        string allowed;
        if (!CanEditRace(raceId, out allowed)) throw new BracketException("ladder: cannot edit " + raceId + ": " + allowed);
        LadderRace r = state.Races[idx];
        // The old winners are taken out of the next race before the placement is re-applied.
        // Otherwise ApplyPlacement would append the new winners on top of them, and the next
        // race's pilot set would grow.
        if (r.IsComplete && !IsFinal(idx))
        {
            LadderRace next = state.Races[idx + 1];
            next.Pilots = FormatUtil.RemoveAll(next.Pilots, r.Winners);
        }
        // The race is cleared first so that ApplyPlacement's already-complete check passes.
        r.Winners = null; r.Losers = null; r.IsComplete = false; r.FullPlacement = false;
        ApplyPlacement(raceId, placement);
    }

    public void ResetRace(string raceId)
    {
        int idx = RaceIndex(raceId);
        if (idx < 0) throw new BracketException("ladder: race " + raceId + " not found");
        string allowed;
        if (!CanEditRace(raceId, out allowed)) throw new BracketException("ladder: cannot reset " + raceId + ": " + allowed);
        LadderRace r = state.Races[idx];
        // Resetting an incomplete race does nothing. The next race has no winners from it to
        // remove.
        if (!r.IsComplete) return;
        if (!IsFinal(idx))
        {
            LadderRace next = state.Races[idx + 1];
            next.Pilots = FormatUtil.RemoveAll(next.Pilots, r.Winners);
        }
        r.Winners = null; r.Losers = null; r.IsComplete = false; r.FullPlacement = false;
    }

    public string Champion()
    {
        if (Go.Len(state.Races) == 0)
            return "";
        LadderRace last = state.Races[state.Races.Count - 1];
        // Champion is the first finisher of the last race, and only once that race is complete.
        // IsComplete depends on this.
        if (last.IsComplete && Go.Len(last.Winners) > 0)
            return last.Winners[0];
        return "";
    }

    public bool IsComplete()
    {
        return Champion() != "";
    }

    // Standings derives the event placement from the race outcomes, best first. The
    // final race's pilots take the top ranks in finish order; then each earlier
    // race's losers fill the next ranks, walking the bouts in reverse so the pilots
    // eliminated latest rank highest.
    public IReadOnlyList<Standing> Standings()
    {
        List<Standing> outList = new List<Standing>();
        // Standings stay empty until a champion exists, so FinalOrdering ranks everyone as tied by
        // the round they reached.
        if (!IsComplete())
            return outList;
        List<LadderRace> races = state.Races;
        int rank = 0;
        foreach (string w in Go.Iter(races[races.Count - 1].Pilots))
        {
            rank++;
            outList.Add(new Standing { Rank = rank, Pilot = w, Detail = "Final" });
        }
        // Each earlier race's winners already appear in a later race, so listing only losers ranks
        // every pilot exactly once.
        for (int i = races.Count - 2; i >= 0; i--)
        {
            foreach (string l in Go.Iter(races[i].Losers))
            {
                rank++;
                outList.Add(new Standing { Rank = rank, Pilot = l, Detail = "Bout " + Go.Itoa(races[i].Round) });
            }
        }
        return outList;
    }
}

// MainsConfig is the operator's setup: the main labels, the round count, the
// points-by-finish mapping, and how many lowest rounds to drop.
public class MainsConfig
{
    [JsonProperty("mains")] public List<string> Mains { get; set; }  // e.g. ["A","B","C","Rookie"]
    [JsonProperty("rounds")] public int Rounds { get; set; }
    [JsonProperty("pointsTable")] public SortedDictionary<int, int> PointsTable { get; set; }  // 1st, 2nd, 3rd, …
    [JsonProperty("dropWorst")] public int DropWorst { get; set; }
    [JsonProperty("direction")] public string Direction { get; set; } = "";
    /// <summary>
    /// Rosters and Divisions are left out of the JSON when empty, so a saved config without them
    /// matches one that never had them.
    /// </summary>
    [JsonProperty("rosters")] public GoMap<List<string>>? Rosters { get; set; }  // main label → pilots
    [JsonProperty("divisions")] public List<MainsDivision>? Divisions { get; set; }

    // Emit the field only when non-empty.
    public bool ShouldSerializeRosters() { return Rosters != null && Rosters.Count > 0; }
    public bool ShouldSerializeDivisions() { return Divisions != null && Divisions.Count > 0; }
}

// MainsState is the Mains format's persisted shape: the resolved config plus one
// Main per category, each carrying its own pilot list and races.
public class MainsState
{
    [JsonProperty("mains")] public List<Main> Mains { get; set; }
    [JsonProperty("cfg")] public MainsConfig Cfg { get; set; } = new MainsConfig();
    [JsonProperty("seedOrder")] public List<string>? SeedOrder { get; set; }  // pilots in seed order

    // Emit the field only when non-empty.
    public bool ShouldSerializeSeedOrder() { return SeedOrder != null && SeedOrder.Count > 0; }
}

public class Main
{
    [JsonProperty("label")] public string Label { get; set; } = "";
    [JsonProperty("pilots")] public List<string> Pilots { get; set; }
    [JsonProperty("races")] public List<MainsRace> Races { get; set; }
}

public class MainsRace
{
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("round")] public int Round { get; set; }
    [JsonProperty("pilots")] public List<string> Pilots { get; set; }
    [JsonProperty("placement")] public List<string> Placement { get; set; }  // pilots in finish order
    [JsonProperty("isComplete")] public bool IsComplete { get; set; }
}

// MainStandings is one group's ranked rows plus its label.
public class MainStandings { public string Label { get; set; } = ""; public List<Standing> Standings { get; set; } }

// MainRoundCell is one round's result for a pilot: finish position, points
// credited, whether the race has a result, and whether the cell was dropped.
public class MainRoundCell
{
    public int Round { get; set; }
    public int Position { get; set; }
    public int Points { get; set; }
    public bool HasResult { get; set; }
    public bool Dropped { get; set; }
}

// MainScoreRow is one pilot's line in a main's points table: its cells and total.
public class MainScoreRow
{
    public string Pilot { get; set; } = "";
    public List<MainRoundCell> Cells { get; set; }
    public int Total { get; set; }
}

// MainScoreboard carries the scored table for one main: Rounds is how many round
// columns the table holds.
public class MainScoreboard
{
    public string Label { get; set; } = "";
    public int Rounds { get; set; }
    public List<MainScoreRow> Rows { get; set; }
}

// DivisionStandings is one class's placement per main and its champion.
public class DivisionStandings
{
    public string Name { get; set; } = "";
    public int ClassId { get; set; }
    public string Champion { get; set; } = "";
    public bool Complete { get; set; }
    public List<MainStandings> Mains { get; set; }
}
