/*
 * Builds the race plan for a qualifier front as a Spec: races with ids, rounds, lanes, advance
 * counts and sources naming which place of which earlier race, or which seed, fills each slot.
 * BuildSpec picks a hand-built 16-pilot layout or GenericSpec. GenericSpec groups seeds into first
 * winners races and repeats winners rounds on the advancers until one race remains. Each winners
 * round's dropped places feed a losers lane, which merges them with the surviving losers pilots.
 * The finalists are top places from the winners final and, if one exists, the losers final. Every
 * race is appended to one body list, which EmitRound and the emit delegate share.
 */
namespace BracketEngine;

using System;
using System.Collections.Generic;

using System.Linq;
/// <summary>Spec builder for the qualifier front.</summary>
public static class QualSpec
{
    public const int DefaultPilotsPerRace = 4;
    public const int DefaultAdvance = 2;
    internal const int SpecPPR = 4, SpecAdvance = 2;
    /// <summary>
    /// Turns seed numbers into first-round slot refs, one per seed, keeping the given order.
    /// </summary>
    internal static List<SlotRef> SeedSources(List<int> seeds) {
        var refs = new List<SlotRef>();
        foreach (var p in seeds) { refs.Add(new SlotRef("", p)); }
        return refs;
    }
    /// <summary>
    /// Covers 16 pilots, four per race, over seven rounds: four W1 races, then winners and losers
    /// races alternating, ending with W3-1 and L4-1, whose top two each reach the final in round 8.
    /// </summary>
    internal static Spec SpecFor16(bool cta, bool photo) {
        var groups = new List<List<int>>();
        if (photo) {
            foreach (var pos in PhotoSeed16) { groups.Add(new List<int>(pos)); }
        } else {
            // Without photo seeding, the balanced groups go to W1-1 through W1-4 in the order
            // group 0, 3, 1, 2.
            List<List<string>> named = Bracket.BalancedSeeding(SeedNames(16), 4);
            foreach (int i in new[] { 0, 3, 1, 2 })
                groups.Add(NamesToSeeds(named[i]));
        }
        var winners = new SpecRace[4];
        for (int i = 0; i < 4; i++) {
            winners[i] = new SpecRace() { Id = "W1-" + Go.Itoa(i + 1), Round = 1, Slot = "winners", Advance = 2, Sources = SeedSources(groups[i]) };
        }
        var body = new List<SpecRace>(new[] { winners[0], winners[1], winners[2], winners[3] });
        // Each L1 race takes a 3rd or 4th from every W1 race, crossed so both L1 races hold two
        // 3rds and two 4ths.
        body.Add(new SpecRace { Id = "L1-1", Round = 2, Slot = "losers", Advance = 2, Sources = Refs(Ref(4, "W1-1"), Ref(3, "W1-2"), Ref(3, "W1-3"), Ref(4, "W1-4")) });
        body.Add(new SpecRace { Id = "L1-2", Round = 2, Slot = "losers", Advance = 2, Sources = Refs(Ref(3, "W1-1"), Ref(4, "W1-2"), Ref(4, "W1-3"), Ref(3, "W1-4")) });
        body.Add(new SpecRace { Id = "W2-1", Round = 3, Slot = "winners", Advance = 2, Sources = Refs(Ref(1, "W1-1"), Ref(2, "W1-1"), Ref(1, "W1-2"), Ref(2, "W1-2")) });
        body.Add(new SpecRace { Id = "W2-2", Round = 3, Slot = "winners", Advance = 2, Sources = Refs(Ref(1, "W1-3"), Ref(2, "W1-3"), Ref(1, "W1-4"), Ref(2, "W1-4")) });
        // L2 races put L1's top two against one dropout from each W2 race, with W2-1's 3rd meeting
        // W2-2's 4th and the other way round.
        body.Add(new SpecRace { Id = "L2-1", Round = 4, Slot = "losers", Advance = 2, Sources = Refs(Ref(3, "W2-1"), Ref(1, "L1-1"), Ref(2, "L1-1"), Ref(4, "W2-2")) });
        body.Add(new SpecRace { Id = "L2-2", Round = 4, Slot = "losers", Advance = 2, Sources = Refs(Ref(4, "W2-1"), Ref(2, "L1-2"), Ref(1, "L1-2"), Ref(3, "W2-2")) });
        body.Add(new SpecRace { Id = "W3-1", Round = 5, Slot = "winners", Advance = 2, Sources = Refs(Ref(1, "W2-1"), Ref(2, "W2-1"), Ref(1, "W2-2"), Ref(2, "W2-2")) });
        body.Add(new SpecRace { Id = "L3-1", Round = 6, Slot = "losers", Advance = 2, Sources = Refs(Ref(1, "L2-1"), Ref(2, "L2-1"), Ref(1, "L2-2"), Ref(2, "L2-2")) });
        // L4-1 puts the two pilots dropped from W3-1 against L3-1's top two.
        body.Add(new SpecRace { Id = "L4-1", Round = 7, Slot = "losers", Advance = 2, Sources = Refs(Ref(3, "W3-1"), Ref(4, "W3-1"), Ref(1, "L3-1"), Ref(2, "L3-1")) });
        return new Spec { Body = body, WinnersFinalId = "W3-1", LosersFinalId = "L4-1", Finalists = Refs(Ref(1, "W3-1"), Ref(2, "W3-1"), Ref(1, "L4-1"), Ref(2, "L4-1")), FinalRound = 8, CTA = cta };
    }
    private static SlotRef Ref(int pos, string from) { return new SlotRef(from, pos); }
    private static List<SlotRef> Refs(params SlotRef[] refs) { return new List<SlotRef>(refs); }
    /// <summary>
    /// The hand-built layout is used only for exactly 16 pilots, 4 per race, 2 advancing; every
    /// other shape goes to GenericSpec, which ignores photoSeed.
    /// </summary>
    public static Spec BuildSpec(int n, bool cta, bool photoSeed, int ppr, int adv) {
        if (n == 16 && ppr == 4 && adv == 2) { return SpecFor16(cta, photoSeed); }
        return GenericSpec(n, cta, ppr, adv);
    }
    internal static Spec GenericSpec(int n, bool cta, int ppr, int adv) {
        NormaliseShape(ref ppr, ref adv);
        List<string> seeds = SeedNames(n);
        // When every pilot fits one race, that race is the whole bracket: a terminal grand-final
        // holding seeds 1 to n, with Advance and FinalTarget both min(ppr, n).
        if (n <= ppr) {
            var direct = new SpecRace { Id = "W1-1", Round = 1, Slot = "grand-final", Advance = Math.Min(ppr, n), Terminal = true, FinalTarget = Math.Min(ppr, n), Sources = SeedSources(RangeInts(1, n)) };
            return new Spec { Body = new List<SpecRace> { direct }, WinnersFinalId = "W1-1", FinalRound = 1, CTA = cta };
        }
        var body = new List<SpecRace>();
        int round = 1;
        List<List<string>> groups = Bracket.BalancedSeeding(seeds, ppr);
        List<string> ids = new List<string>();
        List<int> sizes = new List<int>();
        List<int> advs = new List<int>();
        for (int i = 0; i < groups.Count; i++) {
            List<string> g = groups[i];
            string id = "W1-" + Go.Itoa(i + 1);
            body.Add(new SpecRace { Id = id, Round = 1, Slot = "winners", Advance = Math.Min(adv, g.Count), Sources = SeedSources(NamesToSeeds(g)) });
            ids.Add(id); sizes.Add(g.Count); advs.Add(Math.Min(adv, g.Count));
        }
        var losersSources = new List<List<SlotRef>> { LoserRefs(ids, sizes, advs) };
        int wround = 1;
        // Winners rounds take odd numbers 1, 3, 5 and leave even ones for losers races, ending
        // once a round emits one race. With two four-pilot W1 races at ppr 4, adv 2, the four
        // advancers form W2-1 in round 3, and losersSources holds the W1 drops plus W2-1's places
        // 3 and 4.
        while (ids.Count > 1) {
            List<SlotRef> adv2 = AdvancerRefs(ids, sizes, advs);
            wround++;
            round += 2;
            ids = EmitRound(body, "W" + Go.Itoa(wround), round, "winners", adv2, ppr, adv, out sizes, out advs);
            losersSources.Add(LoserRefs(ids, sizes, advs));
        }
        string winnersFinal = ids[0];
        int lround = round;
        var pool = new List<SlotRef>(losersSources[0]);
        int lround2 = 2; int lrnum = 0;
        List<string> lastIDs = new List<string>();
        // Races the current pool as the next losers round, numbered L1, L2 and so on, then swaps
        // the pool for that round's advancers.
        Action emit = delegate {
            lrnum++;
            // A losers race comes after every race that feeds it.
            int fed = pool.Select(r => body.Find(x => x.Id == r.FromId)?.Round ?? 0).DefaultIfEmpty(0).Max();
            if (lround2 <= fed) { lround2 = fed + 1; }
            lastIDs = EmitRound(body, "L" + Go.Itoa(lrnum), lround2, "losers", pool, ppr, adv, out List<int> lsz, out List<int> ladv);
            // The next losers round defaults to two later; the fed check pushes it further when a
            // source race runs later.
            lround2 += 2;
            pool = AdvancerRefs(lastIDs, lsz, ladv);
        };
        // Before each merge the pool races alone if it is too large to carry: on the first merge
        // whenever it holds more than one pilot, later only when it holds more than adv. In the
        // example, L1-1 races the four W1 drops in round 2, then its top two meet W2-1's 3rd and
        // 4th in L2-1 in round 4.
        for (int i = 1; i < losersSources.Count; i++) {
            if (i == 1) { if (pool.Count > 1) { emit(); } }
            else { if (pool.Count > adv) { emit(); } }
            pool.AddRange(losersSources[i]);
            emit();
        }
        // Keeps racing the losers survivors until one race is left; that race becomes the losers
        // final.
        while (lastIDs.Count > 1) { emit(); }
        string losersFinal = "";
        if (lastIDs.Count == 1) { losersFinal = lastIDs[0]; }
        // lround2 already sits two past the last losers round, so the final comes one round after
        // whichever lane ends later: the example gives max(3, 4) + 1 = 5.
        int finalRound = lround;
        if (lround2 - 2 > finalRound) { finalRound = lround2 - 2; }
        finalRound++;
        var finalists = new List<SlotRef>();
        // With a losers final, adv places from each of the two finals make the final; without one,
        // the winners final's top ppr places do.
        if (losersFinal != "") {
            for (int i = 1; i <= adv; i++) { finalists.Add(new SlotRef(winnersFinal, i)); }
            for (int i = 1; i <= adv; i++) { finalists.Add(new SlotRef(losersFinal, i)); }
        } else {
            for (int i = 1; i <= ppr; i++) { finalists.Add(new SlotRef(winnersFinal, i)); }
        }
        return new Spec { Body = body, WinnersFinalId = winnersFinal, LosersFinalId = losersFinal, Finalists = finalists, FinalRound = finalRound, CTA = cta };
    }
    /// <summary>
    /// One round's races over the refs. When every race would advance all its pilots (more than
    /// half of a race advancing), each advances one fewer than it holds, so the round shrinks the
    /// field and the rounds come to an end.
    /// </summary>
    private static List<string> EmitRound(List<SpecRace> body, string prefix, int round, string slot, List<SlotRef> refs, int ppr, int adv, out List<int> sizes, out List<int> advs) {
        List<List<SlotRef>> chunks = ChunkRefs(refs, ppr);
        // At ppr 4, adv 3, six refs split into two chunks of three, both within adv, so each race
        // advances two and the four survivors then fit one race.
        bool narrow = Go.Len(chunks) > 1 && chunks.All(ch => ch.Count <= adv);
        List<string> ids = new List<string>();
        sizes = new List<int>();
        advs = new List<int>();
        for (int i = 0; i < Go.Len(chunks); i++) {
            List<SlotRef> ch = chunks[i];
            string id = prefix + "-" + Go.Itoa(i + 1);
            // FinalTarget is set to the advance count only on these shrinking races and left at 0
            // otherwise.
            int a = narrow ? Math.Max(1, ch.Count - 1) : Math.Min(adv, ch.Count);
            body.Add(new SpecRace { Id = id, Round = round, Slot = slot, Advance = a, FinalTarget = narrow ? a : 0, Sources = ch });
            ids.Add(id); sizes.Add(ch.Count); advs.Add(a);
        }
        return ids;
    }
    /// <summary>
    /// Lists advancers place by place across races: every first place in race order, then every
    /// second, so two races advancing two give W1-1#1, W1-2#1, W1-1#2, W1-2#2.
    /// </summary>
    internal static List<SlotRef> AdvancerRefs(List<string> ids, List<int> sizes, List<int> advs) {
        var refs = new List<SlotRef>();
        for (int p = 1; p <= advs.DefaultIfEmpty(0).Max(); p++) {
            for (int j = 0; j < ids.Count; j++) {
                if (p <= sizes[j] && p <= advs[j]) { refs.Add(new SlotRef(ids[j], p)); }
            }
        }
        return refs;
    }
    internal static List<SlotRef> LoserRefs(List<string> ids, List<int> sizes, List<int> advs) {
        var refs = new List<SlotRef>();
        for (int j = 0; j < ids.Count; j++) {
            // Only places past the race's advance count are losers; a race with that many or fewer
            // pilots drops no one.
            for (int p = advs[j] + 1; p <= sizes[j]; p++) { refs.Add(new SlotRef(ids[j], p)); }
        }
        return refs;
    }
    /// <summary>
    /// Deals refs round-robin into ceil(count / size) chunks, so chunk sizes differ by at most one:
    /// 10 refs at size 4 give chunks of 4, 3 and 3. Gives null, not an empty list, for no refs.
    /// </summary>
    internal static List<List<SlotRef>> ChunkRefs(List<SlotRef> refs, int size) {
        if (refs.Count == 0) { return null; }
        int k = (refs.Count + size - 1) / size;
        var chunks = new List<List<SlotRef>>();
        for (int i = 0; i < k; i++) { chunks.Add(new List<SlotRef>()); }
        for (int i = 0; i < refs.Count; i++) { chunks[i % k].Add(refs[i]); }
        return chunks;
    }
    /// <summary>
    /// Holds ppr to 2..8 and adv to 1..ppr-1, checking adv against the already corrected ppr: ppr
    /// 1, adv 5 becomes ppr 4, adv 3, and ppr 2, adv 0 ends at adv 1.
    /// </summary>
    internal static void NormaliseShape(ref int ppr, ref int adv) {
        if (ppr < 2 || ppr > 8) { ppr = 4; }
        if (adv < 1) { adv = 2; }
        if (adv >= ppr) { adv = ppr - 1; }
    }
    internal static List<int> RangeInts(int lo, int hi) {
        var r = new List<int>();
        for (int x = lo; x <= hi; x++) { r.Add(x); }
        return r;
    }
    /// <summary>
    /// Seeds are built as names because Bracket.BalancedSeeding groups names; NamesToSeeds passes
    /// each through Go.ScanInt to give the ints SeedSources takes.
    /// </summary>
    internal static List<string> SeedNames(int n) {
        var names = new List<string>();
        for (int i = 0; i < n; i++) { names.Add(Go.Itoa(i + 1)); }
        return names;
    }
    internal static List<int> NamesToSeeds(List<string> names) {
        var r = new List<int>();
        foreach (var nm in names) { r.Add(Go.ScanInt(nm)); }
        return r;
    }
    /// <summary>
    /// Fixed W1 groups used when photoSeed is set, row i going to W1-(i+1).
    /// </summary>
    internal static readonly int[][] PhotoSeed16 = new[] {
        new[] { 5, 12, 6, 8 }, new[] { 10, 11, 15, 7 }, new[] { 2, 13, 14, 3 }, new[] { 9, 1, 4, 16 },
    };
}
