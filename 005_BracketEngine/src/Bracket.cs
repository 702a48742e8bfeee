/*
 * Builds and runs an elimination bracket for races that hold several pilots each. New validates a
 * clone of the config, then Generate lays out races for single elimination, for double elimination
 * ending in a two-race grand final, or for double elimination ending in a chase-the-ace series;
 * FromState wraps an existing state instead. Results enter through SelectWinners,
 * SelectFullPlacement or ApplyPlacement, which complete a race and call Advance to seed its
 * winners and losers into later races. Placement then runs CheckAutoAdvance, which can finish
 * one-pilot races as byes and re-enter Advance. All races and chase-the-ace tallies live in the
 * shared BracketState, which these methods change in place, and seedMap ranks pilots by their
 * position in the name list.
 */
using System.Collections.Generic;

namespace BracketEngine;

/// <summary>
/// Only New and FromState create instances, because the constructor is private. Both pass a Clone()
/// of the config through ValidateConfig, which rewrites the object it is given.
/// </summary>
public class Bracket
{
    /// <summary>
    /// The normalized config: blank names are dropped, PilotCount matches the kept names, and empty
    /// format strings are replaced with defaults. Config() hands out a Clone of it.
    /// </summary>
    private BracketConfig cfg = null!;
    private BracketState state = null!;
    /// <summary>
    /// Maps each configured pilot name to its index in cfg.PilotNames, where a lower number is a
    /// better seed. SeedOf reads it when ordering winners for placement, side finalists and
    /// chase-the-ace standings.
    /// </summary>
    private Dictionary<string, int> seedMap = null!;

    private Bracket() { }

    /// <summary>
    /// The seed map is built from the validated name list before Generate runs, so seeds always
    /// follow the trimmed and truncated names rather than the raw input.
    /// </summary>
    public static Bracket New(BracketConfig config)
    {
        var cfg = config.Clone();
        ValidateConfig(cfg);
        var b = new Bracket { cfg = cfg, state = new BracketState(), seedMap = BuildSeedMap(cfg.PilotNames) };
        b.Generate();
        return b;
    }

    /// <summary>
    /// Unlike New, nothing is generated here: the given state object is used as it is. Seeds come
    /// from this config's names, not from the state, so the config decides seeding order for every
    /// later placement.
    /// </summary>
    public static Bracket FromState(BracketConfig config, BracketState st)
    {
        var cfg = config.Clone();
        ValidateConfig(cfg);
        // Validation runs before the null check, so a bad config is reported first even when the
        // state is also missing.
        if (st == null)
        {
            throw new BracketException("bracket: state is nil");
        }
        return new Bracket { cfg = cfg, state = st, seedMap = BuildSeedMap(cfg.PilotNames) };
    }

    /// <summary>
    /// A later duplicate overwrites an earlier one, so the last position wins. For example, names
    /// [A, B, A] map A to 2 and B to 1.
    /// </summary>
    private static Dictionary<string, int> BuildSeedMap(List<string> pilots)
    {
        var m = new Dictionary<string, int>();
        int i = 0;
        foreach (string p in Go.Iter(pilots))
        {
            m[p] = i;
            i++;
        }
        return m;
    }

    /// <summary>
    /// A null name or one absent from the map gets 1073741824, a value far above any list index, so
    /// unknown pilots sort after every seeded pilot in the seed comparisons.
    /// </summary>
    internal int SeedOf(string pilot)
    {
        if (pilot != null && seedMap.TryGetValue(pilot, out int v))
        {
            return v;
        }
        return 1073741824;
    }

    // ---- accessors ---------------------------------------------------------

    public BracketConfig Config() => cfg.Clone();
    /// <summary>
    /// Unlike Config(), this returns the live state object rather than a copy, so changes made
    /// through it act on this bracket directly.
    /// </summary>
    public BracketState State() => state;

    // ---- validation --------------------------------------------------------

    internal static void ValidateConfig(BracketConfig cfg)
    {
        // The count checks run on the raw config before any names are filtered. For example,
        // PilotsPerRace 4 allows PilotsToAdvance of 1, 2 or 3, because at least one pilot in every
        // race must be eliminated.
        if (cfg.PilotCount < 2)
        {
            throw new BracketException("bracket: need at least 2 pilots");
        }
        if (cfg.PilotsPerRace < 2 || cfg.PilotsPerRace > 8)
        {
            throw new BracketException("bracket: pilotsPerRace must be between 2 and 8");
        }
        if (cfg.PilotsToAdvance < 1 || cfg.PilotsToAdvance >= cfg.PilotsPerRace)
        {
            throw new BracketException("bracket: pilotsToAdvance must be ≥1 and < pilotsPerRace");
        }
        // Filter empty names (Filter ALL empty names, then limit to PilotCount).
        var names = new List<string>();
        foreach (string n in Go.Iter(cfg.PilotNames))
        {
            string trimmed = Go.TrimSpace(n);
            if (trimmed != "")
            {
                names.Add(trimmed);
            }
        }
        // At least two usable names are required even when PilotCount itself passed the earlier
        // check.
        if (names.Count < 2)
        {
            throw new BracketException("bracket: need at least 2 non-empty pilot names");
        }
        // Names beyond PilotCount are cut from the end, and PilotCount is then lowered to the
        // number kept. For example, PilotCount 8 with 5 usable names becomes 5, while PilotCount 4
        // with 6 names keeps only the first 4.
        if (names.Count > cfg.PilotCount)
        {
            names = names.GetRange(0, cfg.PilotCount);
        }
        cfg.PilotCount = names.Count;
        cfg.PilotNames = names;

        // Generate only tests EliminationType for "single", so the default "double", or any other
        // value, takes the double-elimination paths. AceWinsRequired is defaulted only when the
        // finals format is chase-the-ace.
        if (string.IsNullOrEmpty(cfg.EliminationType))
        {
            cfg.EliminationType = "double";
        }
        if (string.IsNullOrEmpty(cfg.FinalsFormat))
        {
            cfg.FinalsFormat = "double-elimination";
        }
        if (cfg.FinalsFormat == "chase-the-ace" && cfg.AceWinsRequired < 1)
        {
            cfg.AceWinsRequired = 2;
        }
    }

    // ---- structure planning ------------------------------------------------

    internal struct RoundInfo
    {
        /// <summary>
        /// One winners-side round as modelled by CalculateBracketStructure. Losers is Pilots minus
        /// Advancing, the number of pilots that round drops to the losers side.
        /// </summary>
        public int Round;
        public int Pilots;
        public int Races;
        public int Advancing;
        public int Losers;
    }

    /// <summary>
    /// Simulates winners rounds until the field is no larger than targetFinalists. A target below 1
    /// falls back to pilotsToAdvance. For example, 16 pilots split into 4 races with 2 advancing
    /// gives a round with Advancing 8 and Losers 8, and the next round starts from 8.
    /// </summary>
    internal static List<RoundInfo> CalculateBracketStructure(int totalPilots, int pilotsPerRace, int pilotsToAdvance, int targetFinalists)
    {
        if (targetFinalists < 1)
        {
            targetFinalists = pilotsToAdvance;
        }
        var rounds = new List<RoundInfo>();
        int remaining = totalPilots;
        int roundNum = 0;

        while (remaining > targetFinalists)
        {
            roundNum++;
            int racesNeeded = Go.CeilDiv(remaining, pilotsPerRace);
            int advancing = racesNeeded * pilotsToAdvance;
            // When every race advances more pilots than the round holds, Advancing is capped at
            // the field size. For example, 5 pilots in 2 races with 3 advancing would give 6,
            // which is cut to 5 with 0 losers.
            if (advancing > remaining)
            {
                advancing = remaining;
            }
            rounds.Add(new RoundInfo
            {
                Round = roundNum,
                Pilots = remaining,
                Races = racesNeeded,
                Advancing = advancing,
                Losers = remaining - advancing,
            });
            // A round that eliminates nobody ends the simulation. Without this check the field
            // would never shrink and the loop would only stop at the round cap.
            if (advancing >= remaining)
            {
                break;
            }
            remaining = advancing;
            // Caps the simulation at 21 rounds whatever the inputs.
            if (roundNum > 20)
            {
                break;
            }
        }
        return rounds;
    }

    /// <summary>
    /// Counts only rounds that really shrink the field. The result is not capped at the field size,
    /// and a round that would not reduce it is neither counted nor simulated. For example, 16
    /// pilots in 4 races advancing 2 become 8, then 2 races give 4, then 1 race gives 2, so
    /// reaching a target of 2 takes 3 rounds.
    /// </summary>
    internal static int CalculateRoundsNeeded(int startingPilots, int targetPilots, int pilotsPerRace, int pilotsToAdvance)
    {
        // A field already at or under the target needs no rounds, so callers receive 0.
        // GenerateSingleElim raises this to 1 when the field still exceeds its target.
        if (startingPilots <= targetPilots)
        {
            return 0;
        }
        int rounds = 0;
        int remaining = startingPilots;
        while (remaining > targetPilots)
        {
            int next = Go.CeilDiv(remaining, pilotsPerRace) * pilotsToAdvance;
            if (next >= remaining)
            {
                break;
            }
            rounds++;
            remaining = next;
            if (rounds > 20)
            {
                break;
            }
        }
        return rounds;
    }

    internal struct LosersRoundSpec
    {
        /// <summary>
        /// Counter numbers the losers round and becomes the race id prefix L{Counter}.
        /// BuildLosersBracket places these races in round Counter+1. FromWinnersRound names the
        /// winners round whose losers first enter here, and 0 marks a round with no new entrants. A
        /// nonzero FinalTarget marks a closing race that narrows the side to that many pilots.
        /// </summary>
        public int Counter;
        public int Races;
        public int FromWinnersRound;
        public int FinalTarget;
    }

    /// <summary>
    /// Plans the losers side as a pool of surviving pilots. Each winners round's losers join the
    /// pool in order, and a losers round is planned for each nonempty feed, with extra thinning
    /// rounds where the pool allows. It returns null when either per-race count is below 1, or when
    /// no round was ever added.
    /// </summary>
    internal static List<LosersRoundSpec>? LosersRoundPlan(int totalPilots, int pilotsPerRace, int pilotsToAdvance,
        int winnersRounds, int wbExtraLosers, int wbExtraRound, int losersTarget)
    {
        if (pilotsPerRace < 1 || pilotsToAdvance < 1)
        {
            return null;
        }
        // The winners structure is recomputed here with pilotsToAdvance as its target, independent
        // of the winnersRounds actually built. Feeds for winners rounds past the end of that
        // structure count 0 losers.
        List<RoundInfo> wrounds = CalculateBracketStructure(totalPilots, pilotsPerRace, pilotsToAdvance, pilotsToAdvance);

        var feeds = new List<int[]>(); // {winnersRound, losers}
        for (int i = 0; i < winnersRounds; i++)
        {
            int cnt = i < wrounds.Count ? wrounds[i].Losers : 0;
            feeds.Add(new int[] { i + 1, cnt });
        }
        // Losers from the narrowing winners race built by BuildWinnersBracket join the feed with
        // the same round number, or become a new feed at the end. For example, with winnersRounds
        // 2 and wbExtraRound 3, a third feed {3, wbExtraLosers} is added.
        if (wbExtraLosers > 0)
        {
            bool merged = false;
            for (int i = 0; i < feeds.Count; i++)
            {
                if (feeds[i][0] == wbExtraRound)
                {
                    feeds[i][1] += wbExtraLosers;
                    merged = true;
                    break;
                }
            }
            if (!merged)
            {
                feeds.Add(new int[] { wbExtraRound, wbExtraLosers });
            }
        }

        List<LosersRoundSpec>? plan = null;
        int counter = 0;
        int pool = 0;
        int feedUsed = 0;
        foreach (int[] feed in feeds)
        {
            // From the third nonempty feed onward, a round with no new entrants (FromWinnersRound
            // 0) thins the pool first, if that round would shrink it. This keeps later drop-ins
            // from piling onto an oversized pool.
            if (feedUsed >= 2 && pool > pilotsToAdvance)
            {
                int naturalRaces = Go.CeilDiv(pool, pilotsPerRace);
                int naturalNext = naturalRaces * pilotsToAdvance;
                if (naturalNext < pool)
                {
                    counter++;
                    plan = Go.Append(plan, new LosersRoundSpec { Counter = counter, Races = naturalRaces });
                    pool = naturalNext;
                }
            }

            // Empty feeds are skipped without using a round number, and feedUsed counts only the
            // feeds that produced a round.
            int newPool = pool + feed[1];
            if (newPool == 0)
            {
                continue;
            }
            counter++;
            int races = Go.CeilDiv(newPool, pilotsPerRace);
            plan = Go.Append(plan, new LosersRoundSpec { Counter = counter, Races = races, FromWinnersRound = feed[0] });
            // The pool is now the survivors of this round, and it carries into the next feed or
            // the closing loop.
            pool = Go.MinInt(newPool, races * pilotsToAdvance);
            feedUsed++;
        }

        // After the last feed, plain losers rounds are added while the pool exceeds
        // pilotsToAdvance and a round would shrink it. The counter cap stops this after
        // (winnersRounds + 1) * 4 rounds; for example, winnersRounds 3 stops once counter passes
        // 16.
        while (pool > pilotsToAdvance)
        {
            int races = Go.CeilDiv(pool, pilotsPerRace);
            int advancing = races * pilotsToAdvance;
            if (advancing >= pool)
            {
                break;
            }
            counter++;
            plan = Go.Append(plan, new LosersRoundSpec { Counter = counter, Races = races });
            pool = advancing;
            if (counter > (winnersRounds + 1) * 4)
            {
                break;
            }
        }

        // A pool that fits in one race but is still larger than the losers-side target gets a
        // single closing race with FinalTarget set. For example, when the losers side must send 2
        // pilots, a pool of 3 produces one race whose top 2 advance.
        if (losersTarget > 0 && pool > losersTarget && pool <= 8)
        {
            counter++;
            plan = Go.Append(plan, new LosersRoundSpec { Counter = counter, Races = 1, FinalTarget = losersTarget });
        }

        return plan;
    }

    // BalancedSeeding is the exported seeding helper.
    public static List<List<string>>? BalancedSeeding(List<string> pilots, int pilotsPerRace)
    {
        // Public entry point; it returns exactly what CreateBalancedSeeding returns, including
        // null when no races are needed.
        return CreateBalancedSeeding(pilots, pilotsPerRace);
    }

    /// <summary>
    /// Snake seeding: pilots are dealt across the races in rows, and every other row runs backwards
    /// so top seeds are spread out. For example, with 10 pilots and racesNeeded 3, race 0 gets
    /// pilots 0, 5, 6; race 1 gets 1, 4, 7; race 2 gets 2, 3, 8, 9.
    /// </summary>
    internal static List<List<string>>? CreateBalancedSeeding(List<string> pilots, int pilotsPerRace)
    {
        int n = Go.Len(pilots);
        int racesNeeded = Go.CeilDiv(n, pilotsPerRace);
        // Callers must handle the null returned when no race is needed.
        if (racesNeeded == 0)
        {
            return null;
        }

        var races = new List<List<string>>();
        for (int i = 0; i < racesNeeded; i++)
        {
            races.Add(new List<string>());
        }

        for (int i = 0; i < n; i++)
        {
            int row = i / racesNeeded;
            int col = i % racesNeeded;
            int racePos = col;
            if (row % 2 == 1)
            {
                racePos = racesNeeded - 1 - col; // odd rows (0-indexed) flip
            }
            races[racePos].Add(pilots[i]);
        }

        // Any race that ended up with no pilots is left out, so the result can be shorter than
        // racesNeeded.
        var nonEmpty = new List<List<string>>();
        foreach (var r in races)
        {
            if (r.Count > 0)
            {
                nonEmpty.Add(r);
            }
        }
        return nonEmpty;
    }

    /// <summary>
    /// Numbers heats so that the first and second halves alternate. For example, 5 heats give
    /// bigHalf 3, halves [1, 2, 3] and [4, 5], and the order [1, 4, 2, 5, 3]. Zero or one heat both
    /// return [1].
    /// </summary>
    internal static List<int> CalculateInterleavedHeatOrder(int numHeats)
    {
        if (numHeats <= 1)
        {
            return new List<int> { 1 };
        }
        int bigHalf = (numHeats + 1) / 2;
        int[] first = new int[bigHalf];
        for (int i = 0; i < bigHalf; i++)
        {
            first[i] = i + 1;
        }
        int[] second = new int[numHeats - bigHalf];
        for (int i = 0; i < numHeats - bigHalf; i++)
        {
            second[i] = bigHalf + 1 + i;
        }
        var order = new List<int>();
        for (int i = 0; i < bigHalf; i++)
        {
            order.Add(first[i]);
            if (i < second.Length)
            {
                order.Add(second[i]);
            }
        }
        return order;
    }

    // ---- generation --------------------------------------------------------

    private void Generate()
    {
        // Clears any earlier layout so the generator starts with no races and CurrentRound 1. New
        // is the only caller.
        state.Races = null;
        state.Rounds = 0;
        state.CurrentRound = 1;
        state.ChaseTheAce = null;

        var seeded = Go.Copy(cfg.PilotNames); // slice order IS the manager's seeding

        // Single elimination is chosen first whatever the finals format, so single plus
        // chase-the-ace is handled inside GenerateSingleElim. Only non-single brackets reach
        // GenerateChaseTheAce.
        if (cfg.EliminationType == "single")
        {
            GenerateSingleElim(seeded);
        }
        else if (cfg.FinalsFormat == "chase-the-ace")
        {
            GenerateChaseTheAce(seeded);
        }
        else
        {
            GenerateDoubleElim(seeded);
        }
    }

    /// <summary>
    /// Races are kept in the order they are added. LastWinnersRace and FindChaseTheAceRace return
    /// by list position, so this order matters.
    /// </summary>
    private void AddRace(Race r)
    {
        state.Races = Go.Append(state.Races, r);
    }

    /// <summary>
    /// Builds the winners side only. Round 1 heats are filled from seeding, and later rounds are
    /// created as empty races that placement fills as results arrive. State.Rounds counts the
    /// qualifying rounds plus a final round, which is either one winners race or the chase-the-ace
    /// series.
    /// </summary>
    private void GenerateSingleElim(List<string> seeded)
    {
        int roundsNeeded;
        if (cfg.FinalsFormat == "chase-the-ace")
        {
            // For chase-the-ace the field narrows to the finalist count, and one more round holds
            // the series. At least one qualifying round is kept whenever there are more pilots
            // than finalists.
            int finalists = CtaFinalistCount();
            roundsNeeded = CalculateRoundsNeeded(cfg.PilotCount, finalists, cfg.PilotsPerRace, cfg.PilotsToAdvance);
            if (roundsNeeded < 1 && cfg.PilotCount > finalists)
            {
                roundsNeeded = 1;
            }
            state.Rounds = roundsNeeded + 1;
        }
        else
        {
            // Without chase-the-ace the target is one race's worth of pilots, or the whole field
            // if smaller. For example, 6 pilots with 4 per race target 4; if that needs 1 round,
            // state.Rounds becomes 2 including the final.
            int target = cfg.PilotsPerRace;
            if (cfg.PilotCount < target)
            {
                target = cfg.PilotCount;
            }
            roundsNeeded = CalculateRoundsNeeded(cfg.PilotCount, target, cfg.PilotsPerRace, cfg.PilotsToAdvance);
            if (roundsNeeded < 1 && cfg.PilotCount > target)
            {
                roundsNeeded = 1;
            }
            int final = 0;
            if (cfg.PilotCount > 1)
            {
                final = 1;
            }
            state.Rounds = roundsNeeded + final;
        }

        // When every pilot fits among the finalists, no heats are built and the whole field goes
        // straight into the chase-the-ace races. For example, 4 pilots with 4 per race give 4
        // finalists, so ctaDirect is true.
        bool ctaDirect = cfg.FinalsFormat == "chase-the-ace" && !(cfg.PilotCount > CtaFinalistCount());

        if (!ctaDirect)
        {
            // A heat's list position comes from snake seeding, while its number comes from the
            // interleaved order. For example, with 5 heats the positions get ids race-1, race-4,
            // race-2, race-5, race-3.
            List<List<string>>? heats = CreateBalancedSeeding(seeded, cfg.PilotsPerRace);
            List<int> heatOrder = CalculateInterleavedHeatOrder(Go.Len(heats));
            for (int pos = 0; pos < Go.Len(heats); pos++)
            {
                int heatNum = heatOrder[pos];
                AddRace(new Race
                {
                    Id = "race-" + Go.Itoa(heatNum),
                    Round = 1,
                    Pilots = Go.Copy(heats![pos]),
                    Bracket = "winners"
                });
            }
        }

        // Round 2+ structure (auto-placement fills them as results arrive).
        int remaining = cfg.PilotCount;
        // Later rounds are sized from a running estimate. When the previous round's races would
        // advance the whole remaining field before the final, the estimate is cut to three
        // quarters (integer maths, at least 1). For example, remaining 6 becomes 4. With
        // ctaDirect, round 1 has no races, so the estimate drops to 0.
        for (int round = 2; round <= state.Rounds; round++)
        {
            int prevRaces = CountRacesInRound(state.Races, round - 1);
            int potentialAdv = prevRaces * cfg.PilotsToAdvance;
            if (potentialAdv >= remaining && round < state.Rounds)
            {
                potentialAdv = remaining * 3 / 4;
                if (potentialAdv < 1)
                {
                    potentialAdv = 1;
                }
            }
            remaining = potentialAdv;

            // The final round gets a single R{n}-1 race, except under chase-the-ace, where the CTA
            // races added below take its place.
            if (round == state.Rounds)
            {
                if (cfg.FinalsFormat != "chase-the-ace")
                {
                    AddRace(new Race { Id = "R" + Go.Itoa(round) + "-1", Round = round, Bracket = "winners" });
                }
                continue;
            }
            // An intermediate round whose estimate does not exceed PilotsToAdvance gets no races
            // here. Advance creates races for it later, when it finds that round empty.
            if (remaining > cfg.PilotsToAdvance)
            {
                int racesInRound = Go.CeilDiv(remaining, cfg.PilotsPerRace);
                for (int r = 0; r < racesInRound; r++)
                {
                    AddRace(new Race { Id = "R" + Go.Itoa(round) + "-" + Go.Itoa(r + 1), Round = round, Bracket = "winners" });
                }
            }
        }

        // The order matters: semi-final targets first, then fresh tallies, then the series races
        // (unless some already exist), and last the attempt to fill finalists. For ctaDirect that
        // attempt reads the pilots already copied into the races.
        if (cfg.FinalsFormat == "chase-the-ace")
        {
            SetSemiFinalTargets(CtaFinalistCount());
            InitChaseTheAceState(seeded);
            List<string>? directPilots = null;
            if (ctaDirect)
            {
                directPilots = Go.Copy(seeded);
            }
            if (!HasChaseTheAceRace(state.Races))
            {
                AppendChaseTheAceRaces(state.Rounds, directPilots);
            }
            PopulateChaseTheAceFinalists();
        }
        else if (CountRacesInRound(state.Races, state.Rounds - 1) * cfg.PilotsToAdvance > Go.MinInt(cfg.PilotsPerRace, cfg.PilotCount))
        {
            // The final is one race, so semi-finals that would send it more than a race of pilots
            // (more than half of each race advancing) are narrowed to fit.
            SetSemiFinalTargets(Go.MinInt(cfg.PilotsPerRace, cfg.PilotCount));
        }
    }

    /// <summary>
    /// Double elimination ending in chase-the-ace. Both sides narrow to their share of the
    /// finalists; for example, 4 finalists send 2 from the winners side and 2 from the losers side.
    /// The series is placed one round after everything built.
    /// </summary>
    private void GenerateChaseTheAce(List<string> seeded)
    {
        FinalSideTargets(cfg, out int winnersTarget, out int losersTarget);
        int winnersRoundsNeeded = CalculateRoundsNeeded(cfg.PilotCount, winnersTarget, cfg.PilotsPerRace, cfg.PilotsToAdvance);
        BuildWinnersBracket(seeded, winnersRoundsNeeded, out int wbExtraLosers, out int wbExtraRound);
        BuildLosersBracket(winnersRoundsNeeded, wbExtraLosers, wbExtraRound);

        // Widening only changes a side's final race when its share is larger than the default
        // PilotsToAdvance.
        WidenFinalRace("winners", winnersTarget);
        WidenFinalRace("losers", losersTarget);

        // The series races start with no pilots; PopulateChaseTheAceFinalists fills them once both
        // sides finish.
        int cAfterFinals = MaxBuiltRound() + 1;
        InitChaseTheAceState(seeded);
        AppendChaseTheAceRaces(cAfterFinals, null);
        state.Rounds = cAfterFinals;
    }

    /// <summary>
    /// Adds enough CTA-1, CTA-2… races to cover the longest possible series, all in finalRound.
    /// Each race gets its own copy of the given pilots, or none when none are given. For example, 4
    /// finalists needing 2 wins give 5 races.
    /// </summary>
    private void AppendChaseTheAceRaces(int finalRound, List<string>? pilots)
    {
        int required = cfg.AceWinsRequired;
        if (required < 1)
        {
            required = 2;
        }
        int maxRaces = MaxChaseTheAceRaces(CtaFinalistCount(), required);
        for (int i = 1; i <= maxRaces; i++)
        {
            List<string>? p = null;
            if (Go.Len(pilots) > 0)
            {
                p = Go.Copy(pilots);
            }
            AddRace(new Race { Id = "CTA-" + Go.Itoa(i), Round = finalRound, Pilots = p, Bracket = "chase-the-ace" });
        }
    }

    /// <summary>
    /// targetFinalists combines PilotsToAdvance with half the field (PilotCount / 2, rounded down)
    /// and is raised to at least 1. The winners and losers sides are built to that, then the grand
    /// final follows.
    /// </summary>
    private void GenerateDoubleElim(List<string> seeded)
    {
        int targetFinalists = Go.MinInt(cfg.PilotsToAdvance, cfg.PilotCount / 2);
        if (targetFinalists < 1)
        {
            targetFinalists = 1;
        }
        int winnersRounds = CalculateRoundsNeeded(cfg.PilotCount, targetFinalists, cfg.PilotsPerRace, cfg.PilotsToAdvance);
        BuildWinnersBracket(seeded, winnersRounds, out int wbExtraLosers, out int wbExtraRound);
        BuildLosersBracket(winnersRounds, wbExtraLosers, wbExtraRound);

        // GF-1 and GF-2 take the two rounds after the highest built round, and state.Rounds ends
        // on GF-2's round.
        int gfBase = MaxBuiltRound() + 1;
        state.Rounds = gfBase + 1;
        AddRace(new Race { Id = "GF-1", Round = gfBase, Bracket = "grand-final" });
        AddRace(new Race { Id = "GF-2", Round = gfBase + 1, Bracket = "grand-final" });
    }

    /// <summary>
    /// Returns 0 when there are no races, so a first round built on top of it would be round 1.
    /// </summary>
    private int MaxBuiltRound()
    {
        int m = 0;
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Round > m)
            {
                m = r.Round;
            }
        }
        return m;
    }

    /// <summary>
    /// Round 1 races W1-k come from snake seeding. A later winners round is built only while it
    /// needs fewer races than the round before; the loop stops at the first round that would not
    /// reduce the race count. A round is skipped when only PilotsToAdvance pilots would move on,
    /// and then no later round can be built either. finalWinnerRounds records the last round
    /// actually built.
    /// </summary>
    private void BuildWinnersBracket(List<string> seeded, int winnersRounds, out int extraLosers, out int extraRound)
    {
        FinalSideTargets(cfg, out int wTarget, out _);

        List<List<string>>? wbSeed = CreateBalancedSeeding(seeded, cfg.PilotsPerRace);
        for (int r = 0; r < Go.Len(wbSeed); r++)
        {
            AddRace(new Race { Id = "W1-" + Go.Itoa(r + 1), Round = 1, Pilots = Go.Copy(wbSeed![r]), Bracket = "winners" });
        }

        int finalWinnerRounds = 1;
        for (int round = 2; round <= winnersRounds; round++)
        {
            int racesInRound = CountRacesInBracketRound(state.Races, round - 1, "winners");
            int advancing = racesInRound * cfg.PilotsToAdvance;
            if (advancing > cfg.PilotsToAdvance)
            {
                int nextRaces = Go.CeilDiv(advancing, cfg.PilotsPerRace);
                if (nextRaces >= racesInRound)
                {
                    break;
                }
                for (int r = 0; r < nextRaces; r++)
                {
                    AddRace(new Race { Id = "W" + Go.Itoa(round) + "-" + Go.Itoa(r + 1), Round = round, Bracket = "winners" });
                }
                finalWinnerRounds = round;
            }
        }

        int wbAdvancing = CountRacesInBracketRound(state.Races, finalWinnerRounds, "winners") * cfg.PilotsToAdvance;
        // If the last built round sends on more pilots than the side target, and no more than 8,
        // one more race narrows them to wTarget. The surplus is reported so the losers plan can
        // absorb it. For example, 2 races advancing 2 each against a target of 1 add a race with
        // FinalTarget 1 and 3 extra losers.
        if (wbAdvancing > wTarget && wbAdvancing <= 8)
        {
            AddRace(new Race
            {
                Id = "W" + Go.Itoa(finalWinnerRounds + 1) + "-1",
                Round = finalWinnerRounds + 1,
                Bracket = "winners",
                FinalTarget = wTarget,
            });
            extraLosers = wbAdvancing - wTarget;
            extraRound = finalWinnerRounds + 1;
        }
        else
        {
            extraLosers = 0;
            extraRound = 0;
        }
    }

    /// <summary>
    /// Each side sends 1 pilot unless the bracket is double elimination with chase-the-ace. Then
    /// the finalists split with the smaller half, rounded down, from the winners side; for example,
    /// 5 finalists give winners 2 and losers 3. Each share is at least 1.
    /// </summary>
    internal static void FinalSideTargets(BracketConfig cfg, out int winners, out int losers)
    {
        if (cfg.EliminationType == "single" || cfg.FinalsFormat != "chase-the-ace")
        {
            winners = 1;
            losers = 1;
            return;
        }
        int finalists = CtaFinalists(cfg);
        winners = finalists / 2;
        if (winners < 1)
        {
            winners = 1;
        }
        losers = finalists - winners;
        if (losers < 1)
        {
            losers = 1;
        }
    }

    /// <summary>
    /// Race ids use the plan's counter, but the round is counter + 1, so L1 races share round 2
    /// with W2. FromWinnersRound on each race later tells LosersDropRound where that winners
    /// round's losers go.
    /// </summary>
    private void BuildLosersBracket(int winnersRounds, int wbExtraLosers, int wbExtraRound)
    {
        FinalSideTargets(cfg, out _, out int losersTarget);
        List<LosersRoundSpec>? plan = LosersRoundPlan(cfg.PilotCount, cfg.PilotsPerRace, cfg.PilotsToAdvance,
            winnersRounds, wbExtraLosers, wbExtraRound, losersTarget);
        foreach (LosersRoundSpec spec in Go.Iter(plan))
        {
            for (int r = 0; r < spec.Races; r++)
            {
                AddRace(new Race
                {
                    Id = "L" + Go.Itoa(spec.Counter) + "-" + Go.Itoa(r + 1),
                    Round = spec.Counter + 1,
                    Bracket = "losers",
                    FinalTarget = spec.FinalTarget,
                    FromWinnersRound = spec.FromWinnersRound
                });
            }
        }
    }

    /// <summary>
    /// Splits the pilots a final should receive across the winners races of the semi-final round
    /// (Rounds - 1), giving the remainder to the earliest races. Nothing changes if there are no
    /// semis, more semis than wanted pilots, or the default advancing already equals want. For
    /// example, want 4 over 3 semis gives targets 2, 1, 1. A target that is already set is kept.
    /// </summary>
    private void SetSemiFinalTargets(int want)
    {
        int semiRound = state.Rounds - 1;
        if (semiRound < 1 || want < 1)
        {
            return;
        }
        var semis = new List<Race>();
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Round == semiRound && r.Bracket == "winners")
            {
                semis.Add(r);
            }
        }
        int count = semis.Count;
        if (count == 0 || count > want || count * cfg.PilotsToAdvance == want)
        {
            return;
        }
        int each = want / count;
        int extra = want % count;
        for (int i = 0; i < semis.Count; i++)
        {
            Race race = semis[i];
            if (race.FinalTarget <= 0)
            {
                int tgt = each;
                if (i < extra)
                {
                    tgt += 1;
                }
                race.FinalTarget = tgt;
            }
        }
    }

    /// <summary>
    /// Sets a side's final race to send on target pilots, but only when that side's highest round
    /// holds exactly one race with no target yet.
    /// </summary>
    private void WidenFinalRace(string slot, int target)
    {
        if (target <= cfg.PilotsToAdvance)
        {
            return;
        }
        int finalRound = 0;
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket == slot && r.Round > finalRound)
            {
                finalRound = r.Round;
            }
        }
        if (finalRound == 0)
        {
            return;
        }
        var races = new List<Race>();
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket == slot && r.Round == finalRound)
            {
                races.Add(r);
            }
        }
        if (races.Count != 1 || races[0].FinalTarget > 0)
        {
            return;
        }
        races[0].FinalTarget = target;
    }

    /// <summary>
    /// Creates zeroed tallies for every seeded pilot with no finalists yet. RequiredWins falls back
    /// to 2 when the config gives less than 1.
    /// </summary>
    private void InitChaseTheAceState(List<string> seeded)
    {
        var wins = new GoMap<int>();
        var points = new GoMap<int>();
        foreach (string p in Go.Iter(seeded))
        {
            wins[p] = 0;
            points[p] = 0;
        }
        int required = cfg.AceWinsRequired;
        if (required < 1)
        {
            required = 2;
        }
        state.ChaseTheAce = new ChaseTheAceState
        {
            Wins = wins,
            Points = points,
            Finalists = new List<string>(),
            RequiredWins = required
        };
    }

    // ---- results -----------------------------------------------------------

    public void SelectWinners(string raceId, System.Collections.Generic.IList<string> winners)
    {
        // Records winners only, in order. The race must exist, be unfinished, and, for a
        // chase-the-ace race, be the next one due. Every listed winner must be in the race.
        Race? race = FindRace(raceId);
        if (race == null)
        {
            throw new BracketException("bracket: race " + Go.Quote(raceId) + " not found");
        }
        if (race.IsComplete)
        {
            throw new BracketException("bracket: race " + Go.Quote(raceId) + " already complete");
        }
        CheckChaseTheAceEntry(race);

        // Fewer winners than expected are stored but leave the race unfinished, so nothing
        // advances until a later call. Every pilot not listed is stored as a loser.
        int expectedWinners = ExpectedWinnersCountInternal(race);
        int n = winners == null ? 0 : winners.Count;
        if (n > expectedWinners)
        {
            throw new BracketException("bracket: too many winners (" + Go.Itoa(n) + " > " + Go.Itoa(expectedWinners) + ") for race " + Go.Quote(raceId));
        }
        var pilots = StringSet(race.Pilots);
        foreach (string w in Go.Iter(winners))
        {
            if (!pilots.Contains(w))
            {
                throw new BracketException("bracket: winner " + Go.Quote(w) + " not in race " + Go.Quote(raceId));
            }
        }

        race.Winners = Go.Copy(winners);
        race.Losers = Go.Truncate(race.Losers);
        var ws = StringSet(winners);
        foreach (string p in Go.Iter(race.Pilots))
        {
            if (!ws.Contains(p))
            {
                race.Losers = Go.Append(race.Losers, p);
            }
        }
        // FullPlacement false makes chase-the-ace scoring give every non-winner 2 points for this
        // race.
        race.IsComplete = n == expectedWinners;
        race.FullPlacement = false;
        if (race.IsComplete)
        {
            Advance(race);
        }
    }

    /// <summary>
    /// Takes a complete finishing order with every race pilot exactly once. The race's pilot list
    /// is reordered to that order, and the first ExpectedWinners places advance.
    /// </summary>
    public void SelectFullPlacement(string raceId, System.Collections.Generic.IList<string> placement)
    {
        Race? race = FindRace(raceId);
        if (race == null)
        {
            throw new BracketException("bracket: race " + Go.Quote(raceId) + " not found");
        }
        if (race.IsComplete)
        {
            throw new BracketException("bracket: race " + Go.Quote(raceId) + " already complete");
        }
        CheckChaseTheAceEntry(race);
        int n = placement == null ? 0 : placement.Count;
        if (n != Go.Len(race.Pilots))
        {
            throw new BracketException("bracket: placement has " + Go.Itoa(n) + " pilots, race has " + Go.Itoa(Go.Len(race.Pilots)));
        }
        var pilots = StringSet(race.Pilots);
        var seen = new HashSet<string>();
        foreach (string p in Go.Iter(placement))
        {
            if (!pilots.Contains(p))
            {
                throw new BracketException("bracket: " + Go.Quote(p) + " not in race " + Go.Quote(raceId));
            }
            if (seen.Contains(p))
            {
                throw new BracketException("bracket: duplicate " + Go.Quote(p) + " in placement");
            }
            seen.Add(p);
        }

        // Storing the finishing order in Pilots lets RecomputeChaseTheAceProgress score by rank.
        // It also means ExpectedWinnersCountInternal then works with the full race size.
        race.Pilots = Go.Copy(placement);
        int advanceCount = ExpectedWinnersCountInternal(race);
        if (advanceCount > n)
        {
            advanceCount = n;
        }
        var winners = new List<string>();
        for (int i = 0; i < advanceCount; i++)
        {
            winners.Add(placement![i]);
        }
        race.Winners = Go.Copy(winners);
        race.Losers = Go.Truncate(race.Losers);
        var ws = StringSet(winners);
        foreach (string p in Go.Iter(race.Pilots))
        {
            if (!ws.Contains(p))
            {
                race.Losers = Go.Append(race.Losers, p);
            }
        }
        race.IsComplete = winners.Count == advanceCount;
        race.FullPlacement = true;
        if (race.IsComplete)
        {
            Advance(race);
        }
    }

    // ---- editing -----------------------------------------------------------

    public bool CanEditRace(string raceId, out string reason)
    {
        // An unfinished race can always be edited. A finished one is locked once any completed
        // race in a later round, on any side, includes one of its winners or losers, since those
        // results depend on it. The reason is "" when editing is allowed.
        Race? race = FindRace(raceId);
        if (race == null)
        {
            reason = "race not found";
            return false;
        }
        if (!race.IsComplete)
        {
            reason = "";
            return true;
        }
        var participants = StringSet(race.Winners);
        foreach (string p in Go.Iter(race.Losers))
        {
            participants.Add(p);
        }
        foreach (Race other in Go.Iter(state.Races))
        {
            if (other.Id == raceId || other.Round <= race.Round || !other.IsComplete)
            {
                continue;
            }
            foreach (string p in Go.Iter(other.Pilots))
            {
                if (participants.Contains(p))
                {
                    reason = "downstream race " + other.Id + " has already been run";
                    return false;
                }
            }
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// The state is serialized before the reset, and if the new placement is refused it is restored
    /// from that text and the error rethrown. A refusal from ResetRace itself happens before
    /// anything changes.
    /// </summary>
    public void EditRace(string raceId, System.Collections.Generic.IList<string> newPlacement)
    {
        // A refused placement leaves the bracket as it was before the reset.
        string before = BracketJson.Serialize(state);
        ResetRace(raceId);
        try
        {
            ApplyPlacement(raceId, newPlacement);
        }
        catch
        {
            // The restored state is a new object, so Race or BracketState references taken earlier
            // through State() no longer belong to this bracket.
            state = BracketJson.Deserialize<BracketState>(before)!;
            throw;
        }
    }

    /// <summary>
    /// Undoes a finished race: its winners and losers are removed from every unfinished, nonempty
    /// race in a later round, and its result is cleared. An unfinished race returns unchanged.
    /// </summary>
    public void ResetRace(string raceId)
    {
        if (!CanEditRace(raceId, out string reason))
        {
            throw new BracketException("bracket: cannot edit " + Go.Quote(raceId) + ": " + reason);
        }
        Race? race = FindRace(raceId);
        if (race == null)
        {
            throw new BracketException("bracket: race " + Go.Quote(raceId) + " not found");
        }
        if (!race.IsComplete)
        {
            return;
        }

        var participants = StringSet(race.Winners);
        foreach (string p in Go.Iter(race.Losers))
        {
            participants.Add(p);
        }
        foreach (Race other in Go.Iter(state.Races))
        {
            if (other.Id == raceId || other.Round <= race.Round || other.IsComplete || Go.Len(other.Pilots) == 0)
            {
                continue;
            }
            var kept = new List<string>();
            foreach (string p in other.Pilots)
            {
                if (!participants.Contains(p))
                {
                    kept.Add(p);
                }
            }
            if (kept.Count < other.Pilots.Count)
            {
                other.Pilots = Go.Copy(kept);
            }
        }
        race.Winners = null;
        race.Losers = null;
        race.IsComplete = false;
        race.FullPlacement = false;
        // Clearing GF-1 makes GF-2 playable again, whatever GF-1's old result was.
        if (race.Id == "GF-1")
        {
            // GF-2 is needed again until GF-1 has a new winner.
            Race? gf2 = FindRace("GF-2");
            if (gf2 != null)
            {
                gf2.IsVoid = false;
            }
        }
        // The series is rescored only when a chase-the-ace race is reset. Finalists are then
        // re-derived, which has no effect once the series has started.
        if (race.Bracket == "chase-the-ace")
        {
            RecomputeChaseTheAceProgress();
        }
        PopulateChaseTheAceFinalists();
    }

    /// <summary>
    /// Chooses the entry point by placement length. A full-length list is a finishing order. A
    /// longer-than-needed partial list has its first ExpectedWinners names taken as winners and the
    /// rest ignored. A shorter one throws. For example, a 4-pilot race needing 2 winners accepts 4
    /// names or 3 names, and rejects 1.
    /// </summary>
    public void ApplyPlacement(string raceId, System.Collections.Generic.IList<string> placement)
    {
        Race? race = FindRace(raceId);
        if (race == null)
        {
            throw new BracketException("bracket: race " + Go.Quote(raceId) + " not found");
        }
        int expectedWinners = ExpectedWinnersCountInternal(race);
        int n = placement == null ? 0 : placement.Count;
        if (n == Go.Len(race.Pilots))
        {
            SelectFullPlacement(raceId, placement!);
            return;
        }
        if (n >= expectedWinners)
        {
            var advancers = new List<string>();
            for (int i = 0; i < expectedWinners; i++)
            {
                advancers.Add(placement![i]);
            }
            SelectWinners(raceId, advancers);
            return;
        }
        throw new BracketException("bracket: race " + Go.Quote(raceId) + " needs at least " + Go.Itoa(expectedWinners) + " positions, got " + Go.Itoa(n));
    }

    /// <summary>
    /// Public entry point to the same rule used internally when scoring and placing results.
    /// </summary>
    public int ExpectedWinnersCount(Race race)
    {
        return ExpectedWinnersCountInternal(race);
    }

    /// <summary>
    /// A set FinalTarget wins, capped at the pilot count when pilots are present; for example,
    /// FinalTarget 3 with 2 pilots gives 2. Chase-the-ace races, grand-final races and the last
    /// single-elimination round always need 1. An empty race falls back to PilotsToAdvance.
    /// </summary>
    private int ExpectedWinnersCountInternal(Race race)
    {
        if (race.FinalTarget > 0)
        {
            int t = race.FinalTarget;
            if (Go.Len(race.Pilots) > 0 && t > Go.Len(race.Pilots))
            {
                t = Go.Len(race.Pilots);
            }
            return t;
        }
        if (race.Bracket == "chase-the-ace" || race.Bracket == "grand-final" ||
            (cfg.EliminationType == "single" && race.Round == state.Rounds))
        {
            return 1;
        }
        if (Go.Len(race.Pilots) == 0)
        {
            return cfg.PilotsToAdvance;
        }
        return Go.MinInt(cfg.PilotsToAdvance, Go.Len(race.Pilots));
    }

    /// <summary>
    /// Single elimination moves winners only, since losers are out. Double elimination routes by
    /// side: winners go up, losers drop into the losers side, and losers-side winners go up or into
    /// the finals.
    /// </summary>
    private void Advance(Race completed)
    {
        if (cfg.EliminationType == "single")
        {
            if (completed.Bracket == "chase-the-ace")
            {
                AdvanceChaseTheAce(completed);
                return;
            }
            int nextRound = completed.Round + 1;
            List<Race> nextRaces = RacesInRound(nextRound);
            // When the next round holds the chase-the-ace series, nobody is placed directly; the
            // finalists are chosen by PopulateChaseTheAceFinalists.
            if (cfg.FinalsFormat == "chase-the-ace" && HasChaseTheAceRace(nextRaces))
            {
                PopulateChaseTheAceFinalists();
                return;
            }
            // If the next round has no races, a round whose completed races produced exactly one
            // winner in total has found the champion. Otherwise the next round's races are created
            // from the estimated number of advancing pilots.
            if (nextRaces.Count == 0)
            {
                if (TotalWinnersInRound(completed.Round) == 1)
                {
                    return; // champion — bracket is done
                }
                if (cfg.FinalsFormat == "chase-the-ace")
                {
                    PopulateChaseTheAceFinalists();
                    return;
                }
                int estimated = EstimatedNextRoundPilots(completed.Round);
                if (estimated > 1)
                {
                    int racesNeeded = Go.CeilDiv(estimated, cfg.PilotsPerRace);
                    for (int i = 0; i < racesNeeded; i++)
                    {
                        AddRace(new Race { Id = "R" + Go.Itoa(nextRound) + "-" + Go.Itoa(i + 1), Round = nextRound, Bracket = "winners" });
                    }
                    nextRaces = RacesInRound(nextRound);
                }
            }
            if (nextRaces.Count > 0)
            {
                PlaceSeeded(completed, completed.Winners, nextRaces);
            }
            if (cfg.FinalsFormat == "chase-the-ace")
            {
                PopulateChaseTheAceFinalists();
            }
            // After placement, byes anywhere in the bracket are resolved, which can cascade
            // through further Advance calls.
            CheckAutoAdvanceAll();
            return;
        }

        switch (completed.Bracket)
        {
            case "winners":
            {
                int nextRound = completed.Round + 1;
                // Winners enter the next winners round by seed. When there is none, this was the
                // side's last race, so they go to the chase-the-ace finalist selection or into
                // GF-1 without duplicates.
                List<Race> nextRaces = RacesInBracketRound(nextRound, "winners");
                if (nextRaces.Count > 0)
                {
                    PlaceSeeded(completed, completed.Winners, nextRaces);
                }
                else if (Go.Len(completed.Winners) > 0)
                {
                    if (cfg.FinalsFormat == "chase-the-ace")
                    {
                        PopulateChaseTheAceFinalists();
                    }
                    else
                    {
                        Race? gf1 = FindRace("GF-1");
                        if (gf1 != null)
                        {
                            gf1.Pilots = AppendUnique(gf1.Pilots, completed.Winners);
                        }
                    }
                }
                // Losers enter the losers round fed by this winners round. Pilots that do not fit,
                // or all losers when that round has no races, go through PlaceLosersInBracket.
                if (Go.Len(completed.Losers) > 0)
                {
                    List<Race> lDrop = RacesInBracketRound(LosersDropRound(completed.Round), "losers");
                    if (lDrop.Count > 0)
                    {
                        List<string> overflow = PlaceSeeded(completed, completed.Losers, lDrop);
                        if (Go.Len(overflow) > 0)
                        {
                            PlaceLosersInBracket(overflow, completed.Round);
                        }
                    }
                    else
                    {
                        PlaceLosersInBracket(completed.Losers, completed.Round);
                    }
                }
                break;
            }
            // Losers-side winners move to the next losers round. Pilots that do not fit there
            // start a new race in that round; for example, overflow into round 3 that already
            // holds 2 races creates L2-3.
            case "losers":
            {
                int nextRound = completed.Round + 1;
                List<Race> nextRaces = RacesInBracketRound(nextRound, "losers");
                if (nextRaces.Count > 0)
                {
                    List<string> overflow = PlaceSeeded(completed, completed.Winners, nextRaces);
                    if (Go.Len(overflow) > 0)
                    {
                        int creditRound = nextRound - 1;
                        int seq = nextRaces.Count;
                        var extra = new Race
                        {
                            Id = "L" + Go.Itoa(creditRound) + "-" + Go.Itoa(seq + 1),
                            Round = nextRound,
                            Pilots = Go.Copy(overflow),
                            Bracket = "losers"
                        };
                        AddRace(extra);
                    }
                }
                else if (Go.Len(completed.Winners) > 0)
                {
                    if (cfg.FinalsFormat == "chase-the-ace")
                    {
                        PopulateChaseTheAceFinalists();
                    }
                    else
                    {
                        Race? gf1 = FindRace("GF-1");
                        if (gf1 != null)
                        {
                            gf1.Pilots = AppendUnique(gf1.Pilots, completed.Winners);
                        }
                    }
                }
                break;
            }
            case "grand-final":
            {
                if (completed.Id == "GF-1")
                {
                    string gf1Winner = "";
                    if (Go.Len(completed.Winners) > 0)
                    {
                        gf1Winner = completed.Winners[0];
                    }
                    List<string>? losersFinalists = GetLosersFinalists();
                    // GF-2 is played only when the losers-side finalist wins GF-1; otherwise the
                    // GF-1 winner is already champion and GF-2 is void.
                    Race? gf2Race = FindRace("GF-2");
                    if (gf2Race != null)
                    {
                        if (StringInSlice(gf1Winner, losersFinalists))
                        {
                            gf2Race.Pilots = Go.Copy(completed.Pilots);
                        }
                        else
                        {
                            gf2Race.IsVoid = true;
                        }
                    }
                }
                break;
            }
            // This returns straight away, so the finalist refresh and bye check after the switch
            // do not run for series races.
            case "chase-the-ace":
            {
                AdvanceChaseTheAce(completed);
                return;
            }
        }
        if (cfg.FinalsFormat == "chase-the-ace")
        {
            PopulateChaseTheAceFinalists();
        }
        CheckAutoAdvanceAll();
    }

    // ---- Chase the Ace bookkeeping -----------------------------------------

    private void CheckChaseTheAceEntry(Race race)
    {
        // Only chase-the-ace races are checked here. A voided race, a finished series, or a race
        // run out of id order is refused before any result is stored.
        if (race.Bracket != "chase-the-ace")
        {
            return;
        }
        if (race.IsVoid)
        {
            throw new BracketException("bracket: chase-the-ace race " + Go.Quote(race.Id) + " is void (champion already decided)");
        }
        ChaseTheAceState? cta = state.ChaseTheAce;
        if (cta != null && cta.IsComplete)
        {
            throw new BracketException("bracket: chase-the-ace already complete (champion " + Go.Quote(cta.Champion) + ")");
        }
        Race? next = NextChaseTheAceRace();
        if (next != null && next.Id != race.Id)
        {
            throw new BracketException("bracket: chase-the-ace races must be run in order; " + Go.Quote(next.Id) + " is next, not " + Go.Quote(race.Id));
        }
    }

    /// <summary>
    /// The completed race itself is not used; the whole series is rescored from every race's stored
    /// result.
    /// </summary>
    private void AdvanceChaseTheAce(Race completed)
    {
        RecomputeChaseTheAceProgress();
    }

    /// <summary>
    /// Rebuilds tallies from scratch: wins and points are zeroed for the current finalists, then
    /// every completed, non-void race is replayed in id order. The replay stops at the first pilot
    /// to reach RequiredWins. Because it rescores everything, a reset or edited race is handled the
    /// same way as a new result.
    /// </summary>
    private void RecomputeChaseTheAceProgress()
    {
        ChaseTheAceState? cta = state.ChaseTheAce;
        if (cta == null)
        {
            return;
        }
        cta.Wins = new GoMap<int>();
        cta.Points = new GoMap<int>();
        foreach (string p in Go.Iter(cta.Finalists))
        {
            cta.Wins[p] = 0;
            cta.Points[p] = 0;
        }
        cta.Champion = "";
        cta.IsComplete = false;
        cta.Standings = null;
        cta.TieBreakNeeded = null;

        foreach (Race r in ChaseTheAceRaces())
        {
            if (r.IsVoid || !r.IsComplete || Go.Len(r.Winners) == 0)
            {
                continue;
            }
            // With a full placement, first place gets 1 point, second 2, and so on, so fewer
            // points is better. A winners-only result gives the winner 1 point and the others,
            // tied for second, 2 each.
            if (r.FullPlacement)
            {
                // For example, a finishing order [A, B, C, D] adds 1, 2, 3 and 4 points to A, B, C
                // and D.
                int rank = 0;
                foreach (string p in Go.Iter(r.Pilots))
                {
                    cta.Points[p] = cta.Points.Get(p) + rank + 1;
                    rank++;
                }
            }
            else
            {
                foreach (string p in Go.Iter(r.Pilots))
                {
                    cta.Points[p] = cta.Points.Get(p) + (p == r.Winners[0] ? 1 : 2);
                }
            }
            // Only the first listed winner gets a win. For example, with RequiredWins 2, if A wins
            // CTA-1, B wins CTA-2 and A wins CTA-3, A is champion after CTA-3 and later races are
            // not counted.
            string winner = r.Winners[0];
            cta.Wins[winner] = cta.Wins.Get(winner) + 1;
            if (cta.Wins[winner] >= cta.RequiredWins)
            {
                cta.Champion = winner;
                cta.IsComplete = true;
                ComputeChaseTheAceStandings();
                break;
            }
        }
        ReconcileChaseTheAceVoids();
    }

    /// <summary>
    /// A finished race is never void. An unfinished one is void exactly when the series already has
    /// a champion, so rescoring after a reset can bring races back into play.
    /// </summary>
    private void ReconcileChaseTheAceVoids()
    {
        ChaseTheAceState? cta = state.ChaseTheAce;
        bool ctaDone = cta != null && cta.IsComplete;
        foreach (Race race in ChaseTheAceRaces())
        {
            if (race.IsComplete)
            {
                race.IsVoid = false;
            }
            else
            {
                race.IsVoid = ctaDone;
            }
        }
    }

    /// <summary>
    /// Standings put the champion first, then the others by fewest points, with equal points
    /// ordered by seed. Runs of equal points are also reported as groups needing a tie-break. For
    /// example, with points B 5, C 5, D 7 and B seeded ahead of C, the standings are champion, B,
    /// C, D, and TieBreakNeeded is [[B, C]].
    /// </summary>
    private void ComputeChaseTheAceStandings()
    {
        ChaseTheAceState? cta = state.ChaseTheAce;
        if (cta == null || cta.Champion == "")
        {
            return;
        }
        var rest = new List<string>();
        foreach (string f in Go.Iter(cta.Finalists))
        {
            if (f != cta.Champion)
            {
                rest.Add(f);
            }
        }
        Go.SortStable(rest, (a, b) =>
        {
            int pa = cta.Points.Get(a), pb = cta.Points.Get(b);
            if (pa != pb)
            {
                return pa < pb;
            }
            return SeedOf(a) < SeedOf(b);
        });
        var standings = new List<string> { cta.Champion };
        standings.AddRange(rest);
        cta.Standings = standings;

        cta.TieBreakNeeded = null;
        int i = 0;
        // Scans rest in runs: j moves forward while the next pilot has the same points as rest[i],
        // and only runs longer than one pilot are recorded.
        while (i < rest.Count)
        {
            int j = i;
            while (j + 1 < rest.Count && cta.Points.Get(rest[j + 1]) == cta.Points.Get(rest[i]))
            {
                j++;
            }
            if (j > i)
            {
                var tied = rest.GetRange(i, j - i + 1);
                cta.TieBreakNeeded = Go.Append(cta.TieBreakNeeded, tied);
            }
            i = j + 1;
        }
    }

    // ---- placement ---------------------------------------------------------

    private List<string> PlaceBalanced(List<string> pilots, List<Race> targets)
    {
        // Gives each pilot to the target with the fewest pilots, with the earliest target winning
        // ties. A race with a FinalTarget set is not capped by PilotsPerRace. Pilots no race can
        // take are returned as overflow. Affected races are checked for byes afterwards.
        var affected = new List<Race>();
        var overflow = new List<string>();
        foreach (string pilot in Go.Iter(pilots))
        {
            Race? best = null;
            foreach (Race r in targets)
            {
                if (r.FinalTarget == 0 && Go.Len(r.Pilots) >= cfg.PilotsPerRace)
                {
                    continue;
                }
                if (best == null || Go.Len(r.Pilots) < Go.Len(best.Pilots))
                {
                    best = r;
                }
            }
            if (best == null)
            {
                overflow.Add(pilot);
                continue;
            }
            best.Pilots = Go.Append(best.Pilots, pilot);
            if (!affected.Contains(best))
            {
                affected.Add(best);
            }
        }
        foreach (Race r in affected)
        {
            CheckAutoAdvance(r);
        }
        return overflow;
    }

    /// <summary>
    /// Places a finished race's advancing or dropping pilots so that heats feed different targets
    /// in a snake pattern. The best seed of each heat starts at a different target, and pilots from
    /// the same heat are spread across targets. Pilots that cannot be placed are returned for the
    /// caller to handle.
    /// </summary>
    private List<string> PlaceSeeded(Race completed, List<string> winnersIn, List<Race> targets)
    {
        // With nothing to place, or nowhere to place it, the input comes back as overflow, and
        // callers handle that list.
        if (Go.Len(winnersIn) == 0 || targets.Count == 0)
        {
            return Go.Copy(winnersIn);
        }

        var sources = new List<Race>();
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Round == completed.Round && r.Bracket == completed.Bracket)
            {
                sources.Add(r);
            }
        }
        // The heat's position among its same-side, same-round siblings, ordered by id suffix,
        // decides its starting target. A race missing from that list falls back to balanced
        // placement.
        Go.SortStable(sources, (a, b) => RaceIndexNum(a.Id) < RaceIndexNum(b.Id));

        int heatIdx = -1;
        for (int idx = 0; idx < sources.Count; idx++)
        {
            if (sources[idx].Id == completed.Id)
            {
                heatIdx = idx;
                break;
            }
        }
        if (heatIdx < 0)
        {
            return PlaceBalanced(winnersIn, targets);
        }

        var sorted = new List<Race>(targets);
        Go.SortStable(sorted, (a, b) => RaceIndexNum(a.Id) < RaceIndexNum(b.Id));
        int n = sorted.Count;

        // For example, with 2 targets, heats at positions 0, 1, 2 and 3 start at offsets 0, 1, 1
        // and 0, so each pass runs back along the targets.
        int pass = heatIdx / n;
        int offIn = heatIdx % n;
        int off = offIn;
        if (pass % 2 == 1)
        {
            off = n - 1 - offIn;
        }

        // Pilots are ordered by seed, and the k-th goes to target (off + k) mod n. For example,
        // with off 1 and 2 targets, the better seed goes to target 1 and the next to target 0.
        var seeded = new List<string>(winnersIn);
        Go.SortStable(seeded, (a, b) => SeedOf(a) < SeedOf(b));

        var affected = new List<Race>();
        var overflow = new List<string>();
        // Tracks the targets already used by this heat, so a later pilot from the same heat moves
        // to the next free, unused target.
        var lockedSlot = new HashSet<int>();
        for (int seedRank = 0; seedRank < seeded.Count; seedRank++)
        {
            string pilot = seeded[seedRank];
            int slot = (off + seedRank) % n;
            Race target = sorted[slot];
            bool atCap = target.FinalTarget == 0 && Go.Len(target.Pilots) >= cfg.PilotsPerRace;
            bool collides = lockedSlot.Contains(slot);
            if (atCap || collides)
            {
                bool placed = false;
                for (int step = 1; step < n; step++)
                {
                    int cand = (slot + step) % n;
                    Race r = sorted[cand];
                    if ((r.FinalTarget == 0 && Go.Len(r.Pilots) >= cfg.PilotsPerRace) || lockedSlot.Contains(cand))
                    {
                        continue;
                    }
                    r.Pilots = Go.Append(r.Pilots, pilot);
                    MarkAffected(affected, r);
                    lockedSlot.Add(cand);
                    placed = true;
                    break;
                }
                // If every other target is full or used, the search starts again at the original
                // slot and ignores used targets; only capacity can then send a pilot to overflow.
                if (!placed)
                {
                    for (int i = 0; i < n; i++)
                    {
                        int cand = (slot + i) % n;
                        Race r = sorted[cand];
                        if (r.FinalTarget == 0 && Go.Len(r.Pilots) >= cfg.PilotsPerRace)
                        {
                            continue;
                        }
                        r.Pilots = Go.Append(r.Pilots, pilot);
                        MarkAffected(affected, r);
                        lockedSlot.Add(cand);
                        placed = true;
                        break;
                    }
                    if (!placed)
                    {
                        overflow.Add(pilot);
                    }
                }
                continue;
            }
            target.Pilots = Go.Append(target.Pilots, pilot);
            MarkAffected(affected, target);
            lockedSlot.Add(slot);
        }

        foreach (Race r in affected)
        {
            CheckAutoAdvance(r);
        }
        return overflow;
    }

    /// <summary>
    /// Keeps each race once, so CheckAutoAdvance runs once per race after a placement.
    /// </summary>
    private static void MarkAffected(List<Race> affected, Race r)
    {
        if (!affected.Contains(r))
        {
            affected.Add(r);
        }
    }

    /// <summary>
    /// Ordering uses only the text after the last dash, passed to Go.Atoi. An id with no dash, one
    /// ending in a dash, or a suffix Go.Atoi rejects, sorts as 0.
    /// </summary>
    internal static int RaceIndexNum(string id)
    {
        int dash = id.LastIndexOf('-');
        if (dash < 0 || dash == id.Length - 1)
        {
            return 0;
        }
        return Go.Atoi(id.Substring(dash + 1), out int v) ? v : 0;
    }

    /// <summary>
    /// A winners round's losers drop into the earliest losers round tagged with that winners round.
    /// If none is tagged, they drop into the next round number. For example, W1 losers go to L1
    /// races, which sit in round 2.
    /// </summary>
    internal int LosersDropRound(int wRound)
    {
        int first = 0;
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket != "losers" || r.FromWinnersRound != wRound)
            {
                continue;
            }
            if (first == 0 || r.Round < first)
            {
                first = r.Round;
            }
        }
        if (first > 0)
        {
            return first;
        }
        return wRound + 1;
    }

    /// <summary>
    /// Fallback for dropping losers: try unfinished, non-full losers races in the target round,
    /// then any such losers race. If none exists, an L{round-1}-extra race is created. Each pilot
    /// goes to the emptiest candidate, and if no candidate can take a pilot, the loop stops there.
    /// </summary>
    private void PlaceLosersInBracket(List<string> losers, int winnersRoundLost)
    {
        if (Go.Len(losers) == 0)
        {
            return;
        }
        int targetRound = LosersDropRound(winnersRoundLost);

        int maxLRound = 0;
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket == "losers" && r.Round > maxLRound)
            {
                maxLRound = r.Round;
            }
        }
        // With no losers races at all, nothing is placed.
        if (maxLRound == 0)
        {
            return;
        }
        // The target round is capped at the last losers round.
        if (targetRound > maxLRound)
        {
            targetRound = maxLRound;
        }

        var targets = new List<Race>();
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket == "losers" && r.Round == targetRound && !r.IsComplete && Go.Len(r.Pilots) < cfg.PilotsPerRace)
            {
                targets.Add(r);
            }
        }
        if (targets.Count == 0)
        {
            foreach (Race r in Go.Iter(state.Races))
            {
                if (r.Bracket == "losers" && !r.IsComplete && Go.Len(r.Pilots) < cfg.PilotsPerRace)
                {
                    targets.Add(r);
                }
            }
        }
        if (targets.Count == 0)
        {
            int creditRound = targetRound - 1;
            var extra = new Race { Id = "L" + Go.Itoa(creditRound) + "-extra", Round = targetRound, Bracket = "losers" };
            AddRace(extra);
            targets = new List<Race> { extra };
        }

        // Ordinal id order makes ties in pilot count go to the lexically first race id.
        Go.SortStable(targets, (a, b) => string.CompareOrdinal(a.Id, b.Id) < 0);

        var affected = new List<Race>();
        foreach (string pilot in losers)
        {
            Race? best = null;
            foreach (Race r in targets)
            {
                // A race with FinalTarget set accepts pilots past PilotsPerRace.
                if (r.FinalTarget != 0 || Go.Len(r.Pilots) < cfg.PilotsPerRace)
                {
                    if (best == null || Go.Len(r.Pilots) < Go.Len(best.Pilots))
                    {
                        best = r;
                    }
                }
            }
            if (best == null)
            {
                break;
            }
            best.Pilots = Go.Append(best.Pilots, pilot);
            MarkAffected(affected, best);
        }
        foreach (Race r in affected)
        {
            CheckAutoAdvance(r);
        }
    }

    /// <summary>
    /// Fills the series races once both sides, or the qualifying round, have produced enough
    /// finalists. Nothing changes after the series starts, which keeps scoring stable. Too few
    /// candidates clears any provisional list.
    /// </summary>
    private void PopulateChaseTheAceFinalists()
    {
        ChaseTheAceState? cta = state.ChaseTheAce;
        if (cta == null)
        {
            return;
        }
        if (CtaStarted())
        {
            return;
        }
        int want = CtaFinalistCount();
        List<string>? finalists = DeriveChaseTheAceFinalists(want);
        if (Go.Len(finalists) < want)
        {
            ClearProvisionalFinalists();
            return;
        }
        finalists = finalists!.GetRange(0, want);
        cta.Finalists = finalists;
        if (cta.Points == null)
        {
            cta.Points = new GoMap<int>();
        }
        if (cta.Wins == null)
        {
            cta.Wins = new GoMap<int>();
        }
        foreach (string p in finalists)
        {
            // Fresh zero tallies for the chosen finalists; entries for other pilots from
            // InitChaseTheAceState are left as they are.
            cta.Wins[p] = 0;
            cta.Points[p] = 0;
        }
        // Only unfinished, non-void races get the finalist list, each as its own copy.
        foreach (Race race in ChaseTheAceRaces())
        {
            if (race.IsVoid || race.IsComplete)
            {
                continue;
            }
            race.Pilots = Go.Copy(finalists);
        }
    }

    /// <summary>
    /// The series counts as started once a champion is set or any pilot has a win. A completed
    /// series race always credits one win, so this means at least one race has been scored.
    /// </summary>
    private bool CtaStarted()
    {
        ChaseTheAceState? cta = state.ChaseTheAce;
        if (cta == null)
        {
            return false;
        }
        if (cta.IsComplete || cta.Champion != "")
        {
            return true;
        }
        if (cta.Wins != null)
        {
            foreach (int w in cta.Wins.Values)
            {
                if (w > 0)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Only the finalist list is cleared; pilots already copied into series races stay.
    /// </summary>
    private void ClearProvisionalFinalists()
    {
        ChaseTheAceState? cta = state.ChaseTheAce;
        if (cta == null)
        {
            return;
        }
        cta.Finalists = null;
    }

    /// <summary>
    /// In single elimination, a first series race already holding enough pilots, as with ctaDirect,
    /// supplies the first want of them. Otherwise the finalists are the winners of completed
    /// winners races in the round before it. The list may come back short, which callers treat as
    /// not ready yet.
    /// </summary>
    private List<string>? DeriveChaseTheAceFinalists(int want)
    {
        var got = new List<string>();
        if (cfg.EliminationType == "single")
        {
            Race? ctaRace = FindChaseTheAceRace();
            if (ctaRace == null)
            {
                return null;
            }
            if (Go.Len(ctaRace.Pilots) >= want)
            {
                got.AddRange(ctaRace.Pilots.GetRange(0, want));
            }
            else
            {
                int prevRound = ctaRace.Round - 1;
                foreach (Race r in Go.Iter(state.Races))
                {
                    if (r.Round == prevRound && r.Bracket == "winners" && r.IsComplete)
                    {
                        got.AddRange(Go.Iter(r.Winners));
                    }
                }
            }
        }
        else
        {
            // Both sides' last rounds must be finished. The split takes half rounded down from the
            // winners side and the rest from the losers side, moving any shortfall to the other
            // side. For example, want 4 with 1 winners finalist and 5 losers finalists takes 1 and
            // 3; with 3 and 1 it takes 3 and 1.
            List<string>? wf = GetWinnersFinalists();
            List<string>? lf = GetLosersFinalists();
            if (wf == null || lf == null)
            {
                return null;
            }
            int total = want;
            int wTake = total / 2;
            int lTake = total - wTake;
            if (wTake > wf.Count)
            {
                lTake += wTake - wf.Count;
                wTake = wf.Count;
            }
            if (lTake > lf.Count)
            {
                int wExtra = lTake - lf.Count;
                lTake = lf.Count;
                if (wTake + wExtra <= wf.Count)
                {
                    wTake += wExtra;
                }
            }
            got.AddRange(wf.GetRange(0, wTake));
            got.AddRange(lf.GetRange(0, lTake));
        }
        return got;
    }

    /// <summary>
    /// A race that can no longer receive pilots and holds a single pilot is settled as a bye. In
    /// final-type races the lone pilot just wins, with no Advance. In other races the pilot wins
    /// and Advance runs, which can cascade. An empty race stays untouched.
    /// </summary>
    private void CheckAutoAdvance(Race r)
    {
        if (r.IsComplete || r.IsVoid)
        {
            return;
        }
        if (CanReceiveMorePilotsInternal(r))
        {
            return;
        }
        if (r.Round == state.Rounds || r.Bracket == "grand-final" || r.Bracket == "chase-the-ace")
        {
            if (Go.Len(r.Pilots) == 1)
            {
                r.Winners = Go.Copy(r.Pilots);
                r.IsComplete = true;
            }
            return;
        }
        if (Go.Len(r.Pilots) == 0)
        {
            return;
        }
        if (Go.Len(r.Pilots) == 1)
        {
            r.Winners = Go.Copy(r.Pilots);
            r.Losers = Go.Truncate(r.Losers);
            r.IsComplete = true;
            Advance(r);
        }
    }

    /// <summary>
    /// Iterates over a copy of the list because Advance can add races while this runs.
    /// </summary>
    private void CheckAutoAdvanceAll()
    {
        foreach (Race r in new List<Race>(Go.Iter(state.Races)))
        {
            if (!r.IsComplete && !r.IsVoid && Go.Len(r.Pilots) > 0)
            {
                CheckAutoAdvance(r);
            }
        }
    }

    /// <summary>
    /// Public entry point to the same rule CheckAutoAdvance uses before settling byes.
    /// </summary>
    public bool CanReceiveMorePilots(Race target)
    {
        return CanReceiveMorePilotsInternal(target);
    }

    /// <summary>
    /// A full race takes no more pilots. A losers race can still grow while any winners race, or an
    /// earlier losers race, is unfinished and has pilots. A winners race can grow while an earlier
    /// winners race is. A grand-final race can grow while any winners or losers race is. Every
    /// other case, including chase-the-ace races, returns false. Races still waiting for pilots do
    /// not hold anything up.
    /// </summary>
    private bool CanReceiveMorePilotsInternal(Race target)
    {
        if (Go.Len(target.Pilots) >= cfg.PilotsPerRace)
        {
            return false;
        }
        switch (target.Bracket)
        {
            case "losers":
            {
                foreach (Race r in Go.Iter(state.Races))
                {
                    if (r.Bracket == "winners" && !r.IsComplete && Go.Len(r.Pilots) > 0)
                    {
                        return true;
                    }
                }
                foreach (Race r in Go.Iter(state.Races))
                {
                    if (r.Bracket == "losers" && r.Round < target.Round && !r.IsComplete && Go.Len(r.Pilots) > 0)
                    {
                        return true;
                    }
                }
                break;
            }
            case "winners":
            {
                foreach (Race r in Go.Iter(state.Races))
                {
                    if (r.Bracket == "winners" && r.Round < target.Round && !r.IsComplete && Go.Len(r.Pilots) > 0)
                    {
                        return true;
                    }
                }
                break;
            }
            case "grand-final":
            {
                foreach (Race r in Go.Iter(state.Races))
                {
                    if ((r.Bracket == "winners" || r.Bracket == "losers") && !r.IsComplete && Go.Len(r.Pilots) > 0)
                    {
                        return true;
                    }
                }
                break;
            }
        }
        return false;
    }

    // ---- champion ----------------------------------------------------------

    public string Champion()
    {
        // Chase-the-ace uses the series champion. Single elimination uses the winner of the
        // winners race added last. Double elimination uses GF-2's winner, or GF-1's winner when
        // that pilot came from the winners side. Otherwise "" means no champion yet.
        if (cfg.FinalsFormat == "chase-the-ace")
        {
            if (state.ChaseTheAce != null && state.ChaseTheAce.IsComplete)
            {
                return state.ChaseTheAce.Champion ?? "";
            }
            return "";
        }
        if (cfg.EliminationType == "single")
        {
            Race? last = LastWinnersRace();
            if (last != null && last.IsComplete && Go.Len(last.Winners) > 0)
            {
                return last.Winners[0];
            }
            return "";
        }
        // A GF-1 winner from the losers side is not champion until GF-2 is run.
        Race? gf2 = FindRace("GF-2");
        if (gf2 != null && gf2.IsComplete && Go.Len(gf2.Winners) > 0)
        {
            return gf2.Winners[0];
        }
        Race? gf1 = FindRace("GF-1");
        if (gf1 != null && gf1.IsComplete && Go.Len(gf1.Winners) > 0)
        {
            List<string>? wf = GetWinnersFinalists();
            if (StringInSlice(gf1.Winners[0], wf))
            {
                return gf1.Winners[0];
            }
        }
        return "";
    }

    /// <summary>
    /// Completion is defined only by a champion existing, so it follows the same rules per format.
    /// </summary>
    public bool IsComplete()
    {
        return Champion() != "";
    }

    // ---- finders & counters ------------------------------------------------

    internal Race? FindRace(string id)
    {
        // Returns the first race with a matching id, or null.
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Id == id)
            {
                return r;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first series race in list order, which DeriveChaseTheAceFinalists treats as the
    /// series round.
    /// </summary>
    private Race? FindChaseTheAceRace()
    {
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket == "chase-the-ace")
            {
                return r;
            }
        }
        return null;
    }

    /// <summary>
    /// Sorted by RaceIndexNum rather than string order, so CTA-10 follows CTA-9.
    /// </summary>
    internal List<Race> ChaseTheAceRaces()
    {
        var races = new List<Race>();
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket == "chase-the-ace")
            {
                races.Add(r);
            }
        }
        Go.SortStable(races, (a, b) => RaceIndexNum(a.Id) < RaceIndexNum(b.Id));
        return races;
    }

    /// <summary>
    /// The next race due is the first in id order that is neither void nor complete.
    /// </summary>
    internal Race? NextChaseTheAceRace()
    {
        foreach (Race r in ChaseTheAceRaces())
        {
            if (!r.IsVoid && !r.IsComplete)
            {
                return r;
            }
        }
        return null;
    }

    internal int CtaFinalistCount()
    {
        return CtaFinalists(cfg);
    }

    /// <summary>
    /// The finalist count is PilotsPerRace limited by the field size. For example, 8 per race with
    /// 5 pilots gives 5. The fallback of 4 applies only below 2, which ValidateConfig rejects.
    /// </summary>
    internal static int CtaFinalists(BracketConfig cfg)
    {
        int n = cfg.PilotsPerRace;
        if (n < 2)
        {
            n = 4;
        }
        return Go.MinInt(n, cfg.PilotCount);
    }

    /// <summary>
    /// Covers the longest series: every finalist can reach requiredWins - 1 wins before one more
    /// race decides it. For example, 4 finalists needing 2 wins give 5 races; needing 3 wins gives
    /// 9.
    /// </summary>
    internal static int MaxChaseTheAceRaces(int finalistCount, int requiredWins)
    {
        if (finalistCount < 1)
        {
            finalistCount = 1;
        }
        if (requiredWins < 1)
        {
            requiredWins = 1;
        }
        return (requiredWins - 1) * finalistCount + 1;
    }

    /// <summary>
    /// Covers every side, so single-elimination logic sees the series races in a round too.
    /// </summary>
    internal List<Race> RacesInRound(int round)
    {
        var list = new List<Race>();
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Round == round)
            {
                list.Add(r);
            }
        }
        return list;
    }

    internal List<Race> RacesInBracketRound(int round, string slot)
    {
        var list = new List<Race>();
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Round == round && r.Bracket == slot)
            {
                list.Add(r);
            }
        }
        return list;
    }

    /// <summary>
    /// Counts distinct round numbers holding winners races, not races.
    /// </summary>
    internal int WinnersRoundCount()
    {
        var rounds = new HashSet<int>();
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket == "winners")
            {
                rounds.Add(r.Round);
            }
        }
        return rounds.Count;
    }

    /// <summary>
    /// Sums stored winners over completed races of every side in the round; single elimination uses
    /// a total of 1 to detect the champion.
    /// </summary>
    private int TotalWinnersInRound(int round)
    {
        int total = 0;
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Round == round && r.IsComplete)
            {
                total += Go.Len(r.Winners);
            }
        }
        return total;
    }

    /// <summary>
    /// Completed winners races contribute their actual winners. Unfinished ones with pilots
    /// contribute a projection from PilotsToAdvance and their pilot count, and empty ones
    /// contribute nothing.
    /// </summary>
    private int EstimatedNextRoundPilots(int round)
    {
        int total = 0;
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Round != round || r.Bracket != "winners")
            {
                continue;
            }
            if (r.IsComplete)
            {
                total += Go.Len(r.Winners);
            }
            else if (Go.Len(r.Pilots) > 0)
            {
                total += Go.MinInt(cfg.PilotsToAdvance, Go.Len(r.Pilots));
            }
        }
        return total;
    }

    /// <summary>
    /// The last winners race by list position, not by round.
    /// </summary>
    private Race? LastWinnersRace()
    {
        Race? last = null;
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket == "winners")
            {
                last = r;
            }
        }
        return last;
    }

    internal List<string>? GetWinnersFinalists()
    {
        return SideFinalists("winners");
    }

    internal List<string>? GetLosersFinalists()
    {
        return SideFinalists("losers");
    }

    /// <summary>
    /// Returns the winners of a side's last round, best first: by their place in their race, then
    /// by seed, so that race order never decides who goes on. Null if the side has no races or that
    /// round is unfinished.
    /// </summary>
    private List<string>? SideFinalists(string slot)
    {
        int maxRound = 0;
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket == slot && r.Round > maxRound)
            {
                maxRound = r.Round;
            }
        }
        if (maxRound == 0)
        {
            return null;
        }
        var finalRaces = new List<Race>();
        foreach (Race r in Go.Iter(state.Races))
        {
            if (r.Bracket == slot && r.Round == maxRound)
            {
                if (!r.IsComplete)
                {
                    return null;
                }
                finalRaces.Add(r);
            }
        }
        // For example, races with winners [A, B] and [C, D] give first places A and C ordered by
        // seed, then B and D ordered by seed.
        var finalists = new List<(string Pilot, int Place)>();
        foreach (Race r in finalRaces)
        {
            for (int i = 0; i < Go.Len(r.Winners); i++)
            {
                finalists.Add((r.Winners[i], i));
            }
        }
        return finalists.OrderBy(f => f.Place).ThenBy(f => SeedOf(f.Pilot)).Select(f => f.Pilot).ToList();
    }

    /// <summary>
    /// Counts over the list passed in, so the generators can use it on the races built so far.
    /// </summary>
    internal static int CountRacesInRound(List<Race> races, int round)
    {
        int c = 0;
        foreach (Race r in Go.Iter(races))
        {
            if (r.Round == round)
            {
                c++;
            }
        }
        return c;
    }

    internal static int CountRacesInBracketRound(List<Race> races, int round, string slot)
    {
        int c = 0;
        foreach (Race r in Go.Iter(races))
        {
            if (r.Round == round && r.Bracket == slot)
            {
                c++;
            }
        }
        return c;
    }

    // ---- small utilities ---------------------------------------------------

    private static HashSet<string> StringSet(IEnumerable<string>? ss)
    {
        // Duplicates collapse, which is all the membership checks here need.
        var s = new HashSet<string>();
        foreach (string x in Go.Iter(ss))
        {
            s.Add(x);
        }
        return s;
    }

    private static bool StringInSlice(string s, List<string>? ss)
    {
        foreach (string x in Go.Iter(ss))
        {
            if (x == s)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps dst's order and appends new values in their given order, skipping names already
    /// present or repeated. Callers store the returned list.
    /// </summary>
    private static List<string> AppendUnique(List<string> dst, List<string> vals)
    {
        var seen = StringSet(dst);
        foreach (string v in Go.Iter(vals))
        {
            if (!seen.Contains(v))
            {
                seen.Add(v);
                dst = Go.Append(dst, v);
            }
        }
        return dst;
    }

    /// <summary>
    /// Tests only the given list, which may be a single round's races or the whole bracket.
    /// </summary>
    internal static bool HasChaseTheAceRace(List<Race> races)
    {
        foreach (Race r in Go.Iter(races))
        {
            if (r.Bracket == "chase-the-ace")
            {
                return true;
            }
        }
        return false;
    }
}
