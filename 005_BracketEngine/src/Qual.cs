/*
 * Runs a race-by-race qualification. It lays out every race from a spec: the body races, then
 * either one FINAL race or a run of chase-the-ace heats, unless a body race is itself marked
 * terminal. Each unfinished race gets its pilots by resolving slot references against seed order
 * or against finished races. New and FromState set up the config, spec, seed map, state and
 * sources map. ApplyPlacement, EditRace and ResetRace change results and re-derive lineups from
 * there. Chase heats run strictly in index order and keep wins and points in the shared
 * ChaseTheAceState until one pilot reaches the required wins.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace BracketEngine;

/// <summary>
/// One qualification instance. Its fields are filled only by New or FromState, and its public
/// methods assume that both state and sources have been built.
/// </summary>
public class Qual
{
    /// <summary>
    /// The normalised copy of the caller's config. The trimmed pilot names stored here are the seed
    /// order that seed slots index into.
    /// </summary>
    internal QualConfig cfg = null!;
    internal Spec spec = null!;
    /// <summary>
    /// Set by Generate or adopted by FromState. Every race lookup and propagation reads and mutates
    /// this one object.
    /// </summary>
    internal BracketState? state;
    /// <summary>
    /// Maps each pilot name to its 0-based index in the trimmed name list; a lower value means a
    /// better seed.
    /// </summary>
    internal Dictionary<string, int> seed = null!;
    /// <summary>
    /// Maps a race id to the ordered slot references that fill its lineup; Propagate skips races
    /// with no entry here.
    /// </summary>
    internal Dictionary<string, List<SlotRef>>? sources;

    internal Qual() { }

    /// <summary>
    /// Writes the trimmed names and their count into cfg, and defaults AceWinsRequired to 2 when it
    /// is below 1. It lets QualSpec correct the race shape, then resolves Seats after that
    /// correction.
    /// </summary>
    static void Normalise(QualConfig cfg, List<string> names)
    {
        cfg.PilotNames = names;
        cfg.PilotCount = names.Count;
        if (cfg.AceWinsRequired < 1) cfg.AceWinsRequired = 2;
        var pp = cfg.PilotsPerRace; var adv = cfg.Advance;
        QualSpec.NormaliseShape(ref pp, ref adv);
        cfg.PilotsPerRace = pp; cfg.Advance = adv;
        cfg.Seats = cfg.SeatsResolved();
    }

    /// <summary>Create a fresh qualification with every race already seeded.</summary>
    public static Qual New(QualConfig config)
    {
        // Works on a clone because Normalise writes into the config.
        var cfg = config.Clone();
        // Null and empty names are dropped before counting, so ["A", "", "B"] counts as 2 pilots.
        var names = TrimNames(cfg.PilotNames);
        if (names.Count < 2)
            throw new BracketException("qualbracket: need at least 2 pilots");
        Normalise(cfg, names);
        var q = new Qual
        {
            cfg = cfg,
            spec = QualSpec.BuildSpec(cfg.Seats, cfg.CTA, cfg.PhotoSeed, cfg.PilotsPerRace, cfg.Advance),
            seed = SeedMap(names),
        };
        // Generate builds the state, its sources and the first lineups, so the returned instance
        // is ready for ApplyPlacement.
        q.Generate();
        return q;
    }

    /// <summary>
    /// Rebuild a Qual from accumulated state. A state that does not match the
    /// spec and holds no results is replaced by a freshly generated one.
    /// </summary>
    public static Qual FromState(QualConfig config, BracketState? st)
    {
        if (st == null)
            throw new BracketException("qualbracket: state is nil");
        var cfg = config.Clone();
        var names = TrimNames(cfg.PilotNames);
        if (names.Count < 2)
            throw new BracketException("qualbracket: need at least 2 pilots");
        Normalise(cfg, names);

        var spec = QualSpec.BuildSpec(cfg.Seats, cfg.CTA, cfg.PhotoSeed, cfg.PilotsPerRace, cfg.Advance);
        // A stored state can disagree with the current config, for example after the pilot list
        // changed.
        if (!StateMatchesSpec(st, spec))
        {
            // Nothing recorded yet, so the stored state is discarded and a fresh bracket is
            // generated.
            if (!StateHasResults(st))
            {
                var q2 = new Qual { cfg = cfg, spec = spec, seed = SeedMap(names) };
                q2.Generate();
                return q2;
            }
            // With results present, two alternative shapes are tried: seats equal to the pilot
            // count with the configured race shape, then the pilot count with 4 per race and 2
            // advancing. If neither matches, the spec built from cfg is kept.
            foreach (var seats in new[] { new[] { names.Count, cfg.PilotsPerRace, cfg.Advance }, new[] { names.Count, 4, 2 } })
            {
                var alt = QualSpec.BuildSpec(seats[0], cfg.CTA, cfg.PhotoSeed, seats[1], seats[2]);
                if (StateMatchesSpec(st, alt))
                {
                    // cfg is updated so Config and ExpectedWinners report the shape that actually
                    // matched the state.
                    cfg.Seats = seats[0]; cfg.PilotsPerRace = seats[1]; cfg.Advance = seats[2];
                    spec = alt;
                    break;
                }
            }
        }

        // The stored races are adopted as they are. Only sources is rebuilt; Propagate is not run
        // here.
        var q = new Qual { cfg = cfg, spec = spec, seed = SeedMap(names), state = st };
        q.BuildSources();
        return q;
    }

    /// <summary>
    /// Matches when every body race id exists in the state and the state holds exactly as many
    /// races outside the chase and FINAL as the body has. Example: body {A,B} against state
    /// {A,B,FINAL} gives 2 == 2, a match; state {A,B,C,FINAL} gives 3 != 2, no match.
    /// </summary>
    internal static bool StateMatchesSpec(BracketState st, Spec spec)
    {
        var want = new HashSet<string>();
        foreach (var r in Go.Iter(st.Races))
            want.Add(r.Id);
        foreach (var sr in Go.Iter(spec.Body))
            if (!want.Contains(sr.Id))
                return false;
        int loaded = 0;
        foreach (var r in Go.Iter(st.Races))
            if (r.Bracket != "chase-the-ace" && r.Id != "FINAL")
                loaded++;
        return loaded == Go.Len(spec.Body);
    }

    /// <summary>
    /// A void race does not count as a result even when it is complete.
    /// </summary>
    internal static bool StateHasResults(BracketState st)
    {
        foreach (var r in Go.Iter(st.Races))
            if (r.IsComplete && !r.IsVoid)
                return true;
        return false;
    }

    /// <summary>
    /// The format strings and double elimination are fixed here. The names are copied so the caller
    /// cannot alter cfg through them.
    /// </summary>
    public BracketConfig Config() => new BracketConfig
    {
        PilotCount = cfg.PilotCount,
        PilotNames = Go.Copy(cfg.PilotNames),
        EliminationType = "double",
        PilotsPerRace = cfg.PilotsPerRace,
        PilotsToAdvance = cfg.Advance,
        FinalsFormat = "double-elimination",
        AceWinsRequired = cfg.AceWinsRequired,
    };

    public BracketState State() => state!;
    public QualConfig Cfg() => cfg.Clone();

    /// <summary>How many top pilots <see cref="ApplyPlacement"/> needs for r.</summary>
    public int ExpectedWinners(Race r) => ExpectedWinnersInternal(r);

    /// <summary>
    /// Returns the live spec and sources objects, not copies.
    /// </summary>
    public Spec Spec() => spec;
    public Dictionary<string, List<SlotRef>>? Sources() => sources;

    /// <summary>
    /// Body races take their sources from the spec. Without a terminal body race, the finalist
    /// references feed either every chase heat already in state (all heats share one list instance)
    /// or the FINAL race. The chase heats must therefore exist before this runs.
    /// </summary>
    void BuildSources()
    {
        sources = new Dictionary<string, List<SlotRef>>();
        foreach (var sr in Go.Iter(spec.Body))
            sources[sr.Id] = sr.Sources;
        if (!SpecHasTerminalInBody())
        {
            if (spec.CTA)
            {
                foreach (var r in Go.Iter(state!.Races))
                    if (r.Bracket == "chase-the-ace")
                        sources[r.Id] = spec.Finalists;
            }
            else
            {
                sources["FINAL"] = spec.Finalists;
            }
        }
    }

    bool SpecHasTerminalInBody()
    {
        foreach (var sr in Go.Iter(spec.Body))
            if (sr.Terminal)
                return true;
        return false;
    }

    /// <summary>
    /// Body races copy id, round, slot (as Bracket) and FinalTarget from the spec. The extra races
    /// are appended after them, and Rounds becomes the highest round among all races.
    /// </summary>
    void Generate()
    {
        var st = new BracketState();
        foreach (var sr in Go.Iter(spec.Body))
            st.Races = Go.Append(st.Races, new Race { Id = sr.Id, Round = sr.Round, Bracket = sr.Slot, FinalTarget = sr.FinalTarget });
        var maxRound = spec.FinalRound;

        if (!SpecHasTerminalInBody())
        {
            if (spec.CTA)
            {
                // Creates enough heats for the chase to be decided in any case. For example, 4
                // finalists and 2 wins needed gives (2-1)*4+1 = 5 heats, CTA-1 to CTA-5.
                int maxHeats = MaxCTARaces(FinalistCount(), cfg.AceWinsRequired);
                for (int i = 1; i <= maxHeats; i++)
                    st.Races = Go.Append(st.Races, new Race { Id = "CTA-" + Go.Itoa(i), Round = spec.FinalRound, Bracket = "chase-the-ace" });
                st.ChaseTheAce = new ChaseTheAceState { Wins = new GoMap<int>(), Points = new GoMap<int>(), RequiredWins = cfg.AceWinsRequired };
            }
            else
            {
                // FINAL asks for as many top places as there are finalists.
                st.Races = Go.Append(st.Races, new Race { Id = "FINAL", Round = spec.FinalRound, Bracket = "grand-final", FinalTarget = FinalistCount() });
            }
        }
        foreach (var r in Go.Iter(st.Races))
            if (r.Round > maxRound)
                maxRound = r.Round;
        st.Rounds = maxRound;
        state = st;
        // sources must exist before Propagate, which reads it to fill the first-round lineups.
        BuildSources();
        Propagate();
    }

    /// <summary>
    /// The spec's finalist count is used when it is below one race's size. Otherwise the count is a
    /// full race capped by the entry. Examples: 3 finalists with 4 per race gives 3; 6 finalists, 4
    /// per race and 10 pilots gives 4; no finalists, 4 per race and 3 pilots gives 3.
    /// </summary>
    int FinalistCount()
    {
        int n = Go.Len(spec.Finalists);
        if (n > 0 && n < cfg.PilotsPerRace)
            return n;
        return Go.MinInt(cfg.PilotsPerRace, cfg.PilotCount);
    }

    internal Race? FindRace(string id)
    {
        foreach (var r in Go.Iter(state!.Races))
            if (r.Id == id)
                return r;
        return null;
    }

    /// <summary>
    /// For a full placement, Pilots already holds the recorded order. Otherwise the winners come
    /// first in the given order, then the losers ordered by seed. Example: winners [C], losers [A
    /// (seed 2), B (seed 0)] gives [C, B, A].
    /// </summary>
    internal List<string>? FinishOrder(Race r)
    {
        if (!r.IsComplete)
            return null;
        if (r.FullPlacement)
            return r.Pilots;
        var points = Go.Copy(r.Winners);
        var losers = Go.Copy(r.Losers);
        if (losers != null)
            Go.SortStable(losers, (a, b) => SeedOf(a) < SeedOf(b));
        return Go.Append(points, losers!);
    }

    internal int SeedOf(string? name)
    {
        if (name != null && seed.TryGetValue(name, out int s))
            return s;
        // Unknown names get a very large seed, so they sort after every listed pilot.
        return 1 << 30;
    }

    enum SlotState { Pending, Ready, Vacant }

    /// <summary>
    /// A seed slot (empty FromId) takes the pilot at that 1-based position in seed order; a
    /// position past the entry is Vacant, so 6 pilots in 8 seats leave positions 7 and 8 vacant. A
    /// race slot is Vacant when the source race is missing, void and unrun, or finished with too
    /// few pilots. It is Pending while the source race is unrun.
    /// </summary>
    SlotState Resolve(SlotRef rf, out string? pilot)
    {
        pilot = "";
        if (string.IsNullOrEmpty(rf.FromId))
        {
            if (rf.Position >= 1 && rf.Position <= Go.Len<string>(cfg.PilotNames))
            {
                pilot = cfg.PilotNames[rf.Position - 1];
                return SlotState.Ready;
            }
            return SlotState.Vacant;
        }
        var from = FindRace(rf.FromId);
        if (from == null)
            return SlotState.Vacant;
        if (from.IsVoid && !from.IsComplete)
            return SlotState.Vacant;
        if (!from.IsComplete)
            return SlotState.Pending;
        var order = FinishOrder(from);
        if (rf.Position >= 1 && rf.Position <= Go.Len<string>(order))
        {
            pilot = order![rf.Position - 1];
            return SlotState.Ready;
        }
        return SlotState.Vacant;
    }

    /// <summary>
    /// Repeats until a pass changes nothing. A race voided in one pass makes the slots that read
    /// from it Vacant in the next, so effects travel one step per pass. The pass count is bounded
    /// by the race count plus 2.
    /// </summary>
    void Propagate()
    {
        for (int pass = 0; pass < Go.Len(state!.Races) + 2; pass++)
        {
            bool changed = false;
            foreach (var r in Go.Iter(state.Races))
            {
                // Finished races keep the lineup they were recorded with.
                if (r.IsComplete)
                    continue;
                if (!sources!.TryGetValue(r.Id, out var refs))
                    continue;
                var filled = new List<string>();
                bool blocked = false;
                foreach (var rf in Go.Iter(refs))
                {
                    var st = Resolve(rf, out var name);
                    if (st == SlotState.Pending)
                    {
                        blocked = true;
                        // Any pending source leaves the lineup null rather than partial. Vacant
                        // slots are simply skipped, so a race can start with fewer pilots.
                        break;
                    }
                    if (st == SlotState.Ready)
                        filled.Add(name!);
                }
                List<string>? next = null;
                if (!blocked)
                    next = filled;
                if (!Go.SameSlice(r.Pilots, next))
                {
                    r.Pilots = next;
                    changed = true;
                }
                if (r.Bracket != "chase-the-ace")
                {
                    // A non-chase race is void only when all of its sources are resolved and none
                    // produced a pilot.
                    bool wantVoid = !blocked && Go.Len(refs) > 0 && Go.Len<string>(next) == 0;
                    if (r.IsVoid != wantVoid)
                    {
                        r.IsVoid = wantVoid;
                        changed = true;
                    }
                }
            }
            if (!changed)
                break;
        }

        // The chase finalists keep following earlier results only until its first heat is
        // recorded. The list stays null while any finalist source is pending.
        if (spec.CTA && state.ChaseTheAce != null && !CtaStarted())
            state.ChaseTheAce.Finalists = ResolvedFinalists();
    }

    bool CtaStarted()
    {
        var c = state!.ChaseTheAce;
        if (c == null)
            return false;
        if (c.IsComplete)
            return true;
        foreach (var r in Go.Iter(state.Races))
            if (r.Bracket == "chase-the-ace" && r.IsComplete)
                return true;
        return false;
    }

    /// <summary>
    /// Vacant finalist slots are dropped, so the list can be shorter than spec.Finalists.
    /// </summary>
    List<string>? ResolvedFinalists()
    {
        var list = new List<string>();
        foreach (var rf in Go.Iter(spec.Finalists))
        {
            switch (Resolve(rf, out var name))
            {
                case SlotState.Pending:
                    return null;
                case SlotState.Ready:
                    list.Add(name!);
                    break;
            }
        }
        return list;
    }

    /// <summary>
    /// Examples: FinalTarget 4 with a 3-pilot lineup gives 3. Advance 2 with no lineup yet gives 2.
    /// Any chase heat asks for just its winner.
    /// </summary>
    int ExpectedWinnersInternal(Race r)
    {
        if (r.FinalTarget > 0)
        {
            int want = r.FinalTarget;
            if (Go.Len<string>(r.Pilots) > 0 && want > Go.Len<string>(r.Pilots))
                want = Go.Len<string>(r.Pilots);
            return want;
        }
        if (r.Bracket == "chase-the-ace")
            return 1;
        if (Go.Len<string>(r.Pilots) == 0)
            return cfg.Advance;
        return Go.MinInt(cfg.Advance, Go.Len<string>(r.Pilots));
    }

    /// <summary>Record raceID's result and advance the qualification.</summary>
    public void ApplyPlacement(string raceId, IList<string>? placement)
    {
        var r = FindRace(raceId);
        if (r == null)
            throw new BracketException("qualbracket: race " + Go.Quote(raceId) + " not found");
        if (r.IsComplete)
            throw new BracketException("qualbracket: race " + Go.Quote(raceId) + " already complete");
        if (r.Bracket == "chase-the-ace")
            CheckCTAOrder(r);
        Record(r, placement);
        if (r.Bracket == "chase-the-ace")
            AdvanceCTA(r);
        Propagate();
    }

    /// <summary>
    /// Needs at least the expected number of names, each from the lineup and none repeated. A
    /// placement covering the whole lineup replaces Pilots with that order. Example: lineup
    /// [A,B,C,D], 2 expected, placement [C,A] gives Winners [C,A] and Losers [B,D] in lineup order;
    /// placement [C,A,D,B] gives Losers [D,B] and FullPlacement true.
    /// </summary>
    void Record(Race r, IList<string>? placement)
    {
        int want = ExpectedWinnersInternal(r);
        int givenCount = placement == null ? 0 : placement.Count;
        if (givenCount < want)
            throw new BracketException("qualbracket: race " + Go.Quote(r.Id) + " needs at least " + Go.Itoa(want) + " positions, got " + Go.Itoa(givenCount));
        // A race whose lineup is still null has no members, so every name given for it is
        // rejected.
        var members = new HashSet<string>(Go.Iter(r.Pilots));
        bool full = givenCount == Go.Len<string>(r.Pilots);
        var seen = new HashSet<string>();
        foreach (var p in Go.Iter(placement))
        {
            if (!members.Contains(p))
                throw new BracketException("qualbracket: " + Go.Quote(p) + " not in race " + Go.Quote(r.Id));
            if (seen.Contains(p))
                throw new BracketException("qualbracket: duplicate " + Go.Quote(p));
            seen.Add(p);
        }
        if (full)
            r.Pilots = Go.Copy(placement);
        if (want > givenCount)
            want = givenCount;
        var advancing = new List<string>();
        for (int i = 0; i < want; i++)
            advancing.Add(placement![i]!);
        r.Winners = Go.Copy(advancing);
        var win = new HashSet<string>(Go.Iter(r.Winners));
        r.Losers = Go.Truncate(r.Losers);
        foreach (var p in Go.Iter(r.Pilots))
            if (!win.Contains(p))
                r.Losers = Go.Append(r.Losers, p);

        r.FullPlacement = full;
        r.IsComplete = true;
    }

    /// <summary>
    /// A heat is refused when it is void, when the chase already has a champion, or when it is not
    /// the lowest-numbered open heat.
    /// </summary>
    void CheckCTAOrder(Race r)
    {
        if (r.IsVoid)
            throw new BracketException("qualbracket: chase-the-ace heat " + Go.Quote(r.Id) + " is void");
        var c = state!.ChaseTheAce;
        if (c != null && c.IsComplete)
            throw new BracketException("qualbracket: chase-the-ace already complete (champion " + Go.Quote(c.Champion) + ")");
        var next = NextCTARace();
        if (next != null && next.Id != r.Id)
            throw new BracketException("qualbracket: chase-the-ace heats run in order; " + Go.Quote(next.Id) + " is next, not " + Go.Quote(r.Id));
    }

    /// <summary>The next non-void, unrun chase heat, or null.</summary>
    internal Race? NextCTARace()
    {
        var cta = new List<Race>();
        foreach (var r in Go.Iter(state!.Races))
            if (r.Bracket == "chase-the-ace")
                cta.Add(r);
        // Heats are sorted by their numeric suffix, so CTA-10 comes after CTA-9 rather than after
        // CTA-1.
        Go.SortStable(cta, (a, b) => CtaIndex(a.Id) < CtaIndex(b.Id));
        foreach (var r in cta)
            if (!r.IsVoid && !r.IsComplete)
                return r;
        return null;
    }

    /// <summary>
    /// Points use a fewer-is-better scale. A full placement [B,A,C] adds 1 to B, 2 to A and 3 to C.
    /// Reaching RequiredWins crowns the winner, fixes the standings and drops the heats that were
    /// never run.
    /// </summary>
    void AdvanceCTA(Race done)
    {
        var c = state!.ChaseTheAce;
        if (c == null || Go.Len<string>(done.Winners) == 0)
            return;
        c.Points ??= new GoMap<int>();
        c.Wins ??= new GoMap<int>();
        if (done.FullPlacement)
        {
            int pos = 0;
            foreach (var p in Go.Iter(done.Pilots))
            {
                c.Points[p] = c.Points.Get(p) + pos + 1;
                pos++;
            }
        }
        else
        {
            // When only the winner is known, the winner earns 1 point and the others tie for
            // second with 2 each, on the same fewer-is-better scale.
            foreach (var p in Go.Iter(done.Pilots))
                c.Points[p] = c.Points.Get(p) + (p == done.Winners[0] ? 1 : 2);
        }

        var winner = done.Winners[0];
        c.Wins[winner] = c.Wins.Get(winner) + 1;
        if (c.Wins[winner] >= c.RequiredWins)
        {
            c.Champion = winner;
            c.IsComplete = true;
            ComputeCTAStandings();
            RemoveUnrunCTA();
        }
    }

    /// <summary>
    /// Rebuilds the chase's wins, points and champion from its completed heats in order, after one
    /// of them is edited or reset. Heats dropped for a champion who no longer stands come back.
    /// </summary>
    void RecomputeCTA()
    {
        // Clears every tally, then replays the completed heats in index order. Once a replayed
        // heat decides the chase, any later heats are ignored.
        var c = state!.ChaseTheAce;
        if (c == null)
            return;
        c.Wins = new GoMap<int>();
        c.Points = new GoMap<int>();
        c.Champion = "";
        c.IsComplete = false;
        c.Standings = null;
        var heats = new List<Race>();
        foreach (var r in Go.Iter(state.Races))
            if (r.Bracket == "chase-the-ace")
                heats.Add(r);
        Go.SortStable(heats, (a, b) => CtaIndex(a.Id) < CtaIndex(b.Id));
        foreach (var r in heats)
        {
            if (c.IsComplete)
                break;
            if (r.IsComplete)
                AdvanceCTA(r);
        }
        if (c.IsComplete)
            return;
        // With no champion standing, any heat ids missing up to the bound are added again.
        // BuildSources then attaches the finalist sources to them.
        for (int i = 1; i <= MaxCTARaces(FinalistCount(), cfg.AceWinsRequired); i++)
            if (FindRace("CTA-" + Go.Itoa(i)) == null)
                state.Races = Go.Append(state.Races, new Race { Id = "CTA-" + Go.Itoa(i), Round = spec.FinalRound, Bracket = "chase-the-ace" });
        BuildSources();
    }

    /// <summary>
    /// Lists the champion first, then the other finalists by fewer points, with ties broken by
    /// seed. Example: B 4, C 4, D 6, with B seeded above C, gives [champion, B, C, D].
    /// </summary>
    internal void ComputeCTAStandings()
    {
        var cta = state!.ChaseTheAce!;
        var rest = new List<string>();
        foreach (var p in Go.Iter(cta.Finalists))
            if (p != cta.Champion)
                rest.Add(p);
        Go.SortStable(rest, (a, b) =>
        {
            int pa = cta.Points.Get(a), pb = cta.Points.Get(b);
            if (pa != pb)
                return pa < pb;
            return SeedOf(a) < SeedOf(b);
        });
        var order = new List<string> { cta.Champion! };
        order.AddRange(rest);
        cta.Standings = order;
    }

    void RemoveUnrunCTA()
    {
        var kept = new List<Race>();
        foreach (var r in Go.Iter(state!.Races))
            if (r.Bracket != "chase-the-ace" || r.IsComplete)
                kept.Add(r);
        // A null race list stays null instead of becoming empty.
        state.Races = state.Races == null ? null : kept;
    }

    /// <summary>Whether raceID may be edited/reset; the reason when not.</summary>
    public bool CanEditRace(string raceId, out string reason)
    {
        var r = FindRace(raceId);
        if (r == null) { reason = "race not found"; return false; }
        if (!r.IsComplete) { reason = ""; return true; }
        var members = new HashSet<string>();
        foreach (var p in Go.Iter(r.Winners))
            members.Add(p);
        foreach (var p in Go.Iter(r.Losers))
            members.Add(p);
        foreach (var other in Go.Iter(state!.Races))
        {
            if (other.Id == raceId)
                continue;
            if (other.Round <= r.Round)
                continue;
            if (!other.IsComplete)
                continue;
            foreach (var p in Go.Iter(other.Pilots))
                if (members.Contains(p))
                {
                    reason = "downstream race " + other.Id + " has already been run";
                    return false;
                }
        }
        reason = "";
        return true;
    }

    /// <summary>Override a completed race's placement, rejecting edits once a downstream race has run.</summary>
    public void EditRace(string raceId, IList<string>? placement)
    {
        if (!CanEditRace(raceId, out var reason))
            throw new BracketException("qualbracket: cannot edit " + Go.Quote(raceId) + ": " + reason);
        var r = FindRace(raceId) ?? throw new BracketException("qualbracket: race " + Go.Quote(raceId) + " not found");
        if (!r.IsComplete)
        {
            ApplyPlacement(raceId, placement);
            return;
        }
        // ApplyPlacement rejects completed races, so the result is cleared first, and put back if
        // the new placement is refused; a chase heat's wins are then counted again without it, and
        // again in order once it is recorded.
        var (winners, losers, full) = (r.Winners, r.Losers, r.FullPlacement);
        r.Winners = null;
        r.Losers = null;
        r.IsComplete = false;
        r.FullPlacement = false;
        if (r.Bracket == "chase-the-ace")
            RecomputeCTA();
        try
        {
            ApplyPlacement(raceId, placement);
        }
        catch
        {
            (r.Winners, r.Losers, r.IsComplete, r.FullPlacement) = (winners, losers, true, full);
            if (r.Bracket == "chase-the-ace")
                RecomputeCTA();
            throw;
        }
        if (r.Bracket == "chase-the-ace")
            RecomputeCTA();
    }

    /// <summary>Clear raceID's recorded result back to the pending state.</summary>
    public void ResetRace(string raceId)
    {
        if (!CanEditRace(raceId, out var reason))
            throw new BracketException("qualbracket: cannot reset " + Go.Quote(raceId) + ": " + reason);
        var r = FindRace(raceId) ?? throw new BracketException("qualbracket: race " + Go.Quote(raceId) + " not found");
        if (!r.IsComplete)
            return;
        r.Winners = null;
        r.Losers = null;
        r.IsComplete = false;
        r.FullPlacement = false;
        if (r.Bracket == "chase-the-ace")
            RecomputeCTA();
        Propagate();
    }

    /// <summary>Whether qualification is settled.</summary>
    public bool IsComplete()
    {
        // A chase without a terminal body race is settled only by its champion; otherwise the
        // terminal race must be complete.
        if (spec.CTA && !SpecHasTerminalInBody())
            return state!.ChaseTheAce is { IsComplete: true };
        var t = TerminalRace();
        return t != null && t.IsComplete;
    }

    /// <summary>
    /// Uses the first body race marked Terminal, and FINAL otherwise.
    /// </summary>
    Race? TerminalRace()
    {
        if (SpecHasTerminalInBody())
        {
            foreach (var sr in spec.Body!)
                if (sr.Terminal)
                    return FindRace(sr.Id);
        }
        return FindRace("FINAL");
    }

    /// <summary>The qualified lineup, or null until qualification is decided.</summary>
    public List<string>? Qualified()
    {
        // Returns a copy of the chase standings, or the terminal race's finish order.
        if (spec.CTA && !SpecHasTerminalInBody())
            return state!.ChaseTheAce is { IsComplete: true } c ? Go.Copy(c.Standings) : null;
        var t = TerminalRace();
        if (t == null || !t.IsComplete)
            return null;
        return FinishOrder(t);
    }

    /// <summary>
    /// The whole entry: qualified pilots first, then the rest by latest round
    /// reached, finishing position there and seed.
    /// </summary>
    public List<string> Ranking()
    {
        var qualified = Qualified();
        var done = new HashSet<string>();
        var names = new List<string>();
        foreach (var nm in Go.Iter(qualified))
        {
            if (!done.Contains(nm))
            {
                names.Add(nm);
                done.Add(nm);
            }
        }

        var exits = new List<Exit>();
        foreach (var nm in Go.Iter(cfg.PilotNames))
        {
            if (done.Contains(nm))
                continue;
            var best = new Exit { Name = nm, Round = -1, Pos = 1 << 30 };
            foreach (var r in Go.Iter(state!.Races))
            {
                if (!r.IsComplete)
                    continue;
                int i = IndexOf(FinishOrder(r), nm);
                // Only a strictly later round replaces the best, so within one round the first
                // race in list order counts.
                if (i >= 0 && r.Round > best.Round)
                {
                    best.Round = r.Round;
                    best.Pos = i;
                }
            }

            exits.Add(best);
        }

        Go.SortStable(exits, (a, b) =>
        {
            if (a.Round != b.Round)
                return a.Round > b.Round;
            if (a.Pos != b.Pos)
                return a.Pos < b.Pos;
            return SeedOf(a.Name) < SeedOf(b.Name);
        });
        foreach (var e in exits)
            names.Add(e.Name);
        return names;
    }

    /// <summary>
    /// Pos is a 0-based index into a finish order.
    /// </summary>
    class Exit
    {
        public string Name = "";
        public int Round;
        public int Pos;
    }

    static int IndexOf(List<string>? ss, string want)
    {
        for (int i = 0; i < Go.Len<string>(ss); i++)
            if (ss![i] == want)
                return i;
        return -1;
    }

    /// <summary>
    /// Drive a fresh qualification to completion with every race finishing in
    /// seed order, used to preview the spec. Returns the simulated state where
    /// it stopped, or the current state if no fresh qualification can be built.
    /// </summary>
    public BracketState Simulate()
    {
        Qual sim;
        try { sim = New(cfg); }
        catch (BracketException) { return state!; }
        for (int guard = 0; guard < 4000; guard++)
        {
            Race? next = null;
            foreach (var r in Go.Iter(sim.state!.Races))
            {
                if (r.IsComplete || r.IsVoid || Go.Len<string>(r.Pilots) == 0)
                    continue;
                if (next == null || r.Round < next.Round)
                    next = r;
            }
            if (next == null)
                break;
            var order = new List<string>(next.Pilots!);
            Go.SortStable(order, (a, b) => sim.SeedOf(a) < sim.SeedOf(b));
            try { sim.ApplyPlacement(next.Id, order); }
            catch (BracketException) { break; }
        }
        return sim.state!;
    }

    /// <summary>
    /// Duplicates are kept; only null and empty names are removed.
    /// </summary>
    internal static List<string> TrimNames(List<string>? names)
    {
        var o = new List<string>();
        foreach (var n in Go.Iter(names))
            if (!string.IsNullOrEmpty(n))
                o.Add(n);
        return o;
    }

    /// <summary>
    /// If a name repeats, its last index wins.
    /// </summary>
    internal static Dictionary<string, int> SeedMap(List<string> names)
    {
        var m = new Dictionary<string, int>();
        for (int i = 0; i < names.Count; i++)
            m[names[i]] = i;
        return m;
    }

    /// <summary>
    /// Reads the digits after the last '-', so "CTA-12" gives 12. An id without '-' gives 0.
    /// </summary>
    internal static int CtaIndex(string id)
    {
        int i = 0;
        for (int k = id.Length - 1; k >= 0; k--)
        {
            if (id[k] == '-')
            {
                i = Go.ScanInt(id.Substring(k + 1));
                break;
            }
        }
        return i;
    }

    // Upper bound on heats the chase can ever need: (wins-1)*finalists + 1.
    internal static int MaxCTARaces(int finalistCount, int requiredWins)
    {
        if (finalistCount < 1)
            finalistCount = 1;
        if (requiredWins < 1)
            requiredWins = 1;
        return (requiredWins - 1) * finalistCount + 1;
    }
}

/// <summary>
/// What fills one race slot once earlier rounds finish: the race named by
/// FromId and the 1-based finishing position in it.
/// </summary>
public struct SlotRef
{
    /// <summary>Source race ID, empty for a seed slot.</summary>
    public string FromId { get; set; }

    /// <summary>Finishing position in FromId, or a 1-based seed-order index.</summary>
    public int Position { get; set; }

    public SlotRef(string? fromId, int position)
    {
        // A null id becomes empty, which Resolve treats as a seed slot.
        FromId = fromId ?? "";
        Position = position;
    }

    public override string ToString() => "{" + FromId + " " + Go.Itoa(Position) + "}";
}

/// <summary>
/// One race in the spec body. Generate copies Slot into Race.Bracket and copies FinalTarget.
/// Terminal marks the race whose finish order is the qualified lineup, in which case no FINAL or
/// chase heats are created.
/// </summary>
public class SpecRace
{
    public string Id { get; set; } = "";
    public string Slot { get; set; } = "";
    public int Round { get; set; }
    public int Advance { get; set; }
    public List<SlotRef>? Sources { get; set; }
    public bool Terminal { get; set; }
    public int FinalTarget { get; set; }
}

/// <summary>
/// The bracket layout. When no body race is terminal, Finalists fill either the chase heats or
/// FINAL, those races use FinalRound, and CTA chooses between them.
/// </summary>
public class Spec
{
    public string WinnersFinalId { get; set; } = "";
    public string LosersFinalId { get; set; } = "";
    public List<SpecRace>? Body { get; set; }
    public List<SlotRef>? Finalists { get; set; }
    public int FinalRound { get; set; }
    public bool CTA { get; set; }
}
