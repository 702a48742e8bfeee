/*
 * Adapts a Bracket to the IRaceFormat interface for elimination events. It builds the bracket
 * config from a FormatConfig and creates the bracket fresh or from JSON state. It passes race
 * operations straight through to the bracket, while titles, race views and standings are built
 * here from the bracket state. State round-trips through BracketJson, and RestoreState swaps in a
 * new bracket that keeps the current config.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BracketEngine;

public class EliminationFormat : IRaceFormat
{
    /// <summary>
    /// RestoreState replaces this bracket, so references obtained earlier from Bracket() may go
    /// stale.
    /// </summary>
    Bracket b;

    EliminationFormat(Bracket b) => this.b = b;

    /// <summary>
    /// Copies only the elimination fields. Null strings become "", and the other FormatConfig
    /// settings are ignored.
    /// </summary>
    internal static BracketConfig EliminationConfig(FormatConfig cfg) => new BracketConfig
    {
        PilotCount = cfg.PilotCount,
        PilotNames = cfg.PilotNames,
        EliminationType = cfg.EliminationType ?? "",
        PilotsPerRace = cfg.PilotsPerRace,
        PilotsToAdvance = cfg.PilotsToAdvance,
        FinalsFormat = cfg.FinalsFormat ?? "",
        AceWinsRequired = cfg.AceWinsRequired,
    };

    public static EliminationFormat New(FormatConfig cfg)
    {
        return new EliminationFormat(BracketEngine.Bracket.New(EliminationConfig(cfg)));
    }

    public static EliminationFormat FromState(FormatConfig cfg, string raw)
    {
        // An empty or null state string yields a fresh bracket instead of a decode error.
        if (string.IsNullOrEmpty(raw)) return New(cfg);
        var st = DecodeState(raw);
        return new EliminationFormat(BracketEngine.Bracket.FromState(EliminationConfig(cfg), st));
    }

    /// <summary>
    /// A null decode result becomes an empty BracketState. JSON errors are rethrown as
    /// BracketException with the same message.
    /// </summary>
    internal static BracketState DecodeState(string raw)
    {
        try
        {
            var sj = BracketJson.Deserialize<BracketState>(raw);
            return sj ?? new BracketState();
        }
        catch (JsonException ex)
        {
            throw new BracketException(ex.Message);
        }
    }

    public Bracket Bracket() => b;

    public string Kind => "elimination";

    public string LayoutKind => "bracket-grid";

    public BracketState State() => b.State();

    public string StateJson() => BracketJson.Serialize(b.State());

    public void RestoreState(string raw)
    {
        // An empty string leaves the current bracket untouched.
        if (string.IsNullOrEmpty(raw)) return;
        var st = DecodeState(raw);
        b = BracketEngine.Bracket.FromState(b.Config(), st);
    }

    public void ApplyPlacement(string raceId, IList<string> placement) => b.ApplyPlacement(raceId, placement);

    public bool CanEditRace(string raceId, out string reason) => b.CanEditRace(raceId, out reason);

    public void EditRace(string raceId, IList<string> placement) => b.EditRace(raceId, placement);

    public void ResetRace(string raceId) => b.ResetRace(raceId);

    public string Champion() => b.Champion();

    public bool IsComplete() => b.IsComplete();

    /// <summary>
    /// Unknown bracket keys are shown as they are.
    /// </summary>
    internal static string SlotLabel(string slot) => slot switch
    {
        "winners" => "Winners",
        "losers" => "Redemption",
        "grand-final" => "Grand Final",
        "chase-the-ace" => "Chase the Ace",
        _ => slot,
    };

    /// <summary>
    /// Builds display titles; races are numbered as their ids are (race-3 is "Race 3"), or within
    /// their bracket and round in state order when the id carries no number.
    /// </summary>
    internal Dictionary<string, string> RaceTitles()
    {
        var st = b.State();
        // Counts races per (bracket, round) and records each race's 1-based position within its
        // round in state order.
        var roundSize = new Dictionary<(string bracket, int round), int>();
        var idxInRound = new Dictionary<string, int>();
        int winnersMax = 0;
        foreach (var r in Go.Iter(st.Races))
        {
            var key = (r.Bracket, r.Round);
            roundSize.TryGetValue(key, out var n);
            roundSize[key] = n + 1;
            idxInRound[r.Id] = n + 1;
            if (r.Bracket == "winners" && r.Round > winnersMax) winnersMax = r.Round;
        }
        var isSingle = b.Config().EliminationType == "single";
        // With a chase-the-ace final, the chase is the final and the last winners round the semifinal.
        int finalRound = BracketEngine.Bracket.HasChaseTheAceRace(st.Races) ? winnersMax + 1 : winnersMax;
        var titles = new Dictionary<string, string>();
        foreach (var r in Go.Iter(st.Races))
        {
            int idx = idxInRound[r.Id];
            // A round with several races gets a race number suffix. A lone race keeps the bare
            // round title.
            bool multi = roundSize[(r.Bracket, r.Round)] > 1;
            string t;
            switch (r.Bracket)
            {
                case "winners":
                    // In single elimination the last three rounds are named back from the final,
                    // e.g. with 4 rounds round 2 is the quarterfinal.
                    if (isSingle && r.Round == finalRound) t = "Final";
                    else if (isSingle && r.Round == finalRound - 1) t = "Semifinal";
                    else if (isSingle && r.Round == finalRound - 2) t = "Quarterfinal";
                    else if (isSingle) t = "Round " + Go.Itoa(r.Round);
                    else t = "Winners Round " + Go.Itoa(r.Round);
                    break;
                case "losers":
                    t = "Redemption Round " + Go.Itoa(r.Round);
                    break;
                case "grand-final":
                    // Only the id "GF-2" is titled as the reset. Grand-final and chase titles skip
                    // the race-number suffix.
                    if (r.Id == "GF-2") { titles[r.Id] = "Grand Final — Reset"; continue; }
                    titles[r.Id] = "Grand Final";
                    continue;
                case "chase-the-ace":
                    titles[r.Id] = "Chase the Ace — Heat " + Go.Itoa(idx);
                    continue;
                default:
                    t = SlotLabel(r.Bracket);
                    break;
            }
            // Uses the number parsed from the id when positive, otherwise the in-round position.
            // Three winners-round-1 races race-1..race-3 give "Winners Round 1 — Race 2" for
            // race-2.
            int number = BracketEngine.Bracket.RaceIndexNum(r.Id);
            if (multi) t += " — Race " + Go.Itoa(number > 0 ? number : idx);
            titles[r.Id] = t;
        }
        return titles;
    }

    public IReadOnlyList<RaceView> Races()
    {
        var st = b.State();
        var titles = RaceTitles();
        var views = new List<RaceView>();
        foreach (var r in Go.Iter(st.Races))
        {
            bool canEdit = false;
            // Editability is asked only for complete races, and incomplete ones report false.
            if (r.IsComplete)
                canEdit = b.CanEditRace(r.Id, out _);
            titles.TryGetValue(r.Id, out var title);
            views.Add(new RaceView
            {
                Id = r.Id,
                Round = r.Round,
                GroupLabel = SlotLabel(r.Bracket),
                Title = title ?? "",
                Pilots = Go.Copy(r.Pilots),
                Winners = Go.Copy(r.Winners),
                Losers = Go.Copy(r.Losers),
                IsComplete = r.IsComplete,
                FullPlacement = r.FullPlacement,
                IsVoid = r.IsVoid,
                ExpectedWinners = b.ExpectedWinnersCount(r),
                CanEdit = canEdit,
            });
        }
        return views;
    }

    /// <summary>
    /// Builds the standings. A completed chase-the-ace ranks its champion 1st and then its
    /// standings from 2nd. Otherwise the champion's deciding race gives the order when it has full
    /// placement and the champion is first. Failing that, only the champion is listed, and with no
    /// champion the list is empty.
    /// </summary>
    public IReadOnlyList<Standing> Standings()
    {
        var st = b.State();
        var cta = st.ChaseTheAce;
        if (cta != null && cta.IsComplete)
        {
            var s = new List<Standing>();
            s.Add(new Standing { Rank = 1, Pilot = cta.Champion, Detail = AceDetail(cta, cta.Champion) });
            int rk = 0;
            foreach (var name in Go.Iter(cta.Standings))
            {
                s.Add(new Standing { Rank = rk + 2, Pilot = name, Detail = AceDetail(cta, name) });
                rk++;
            }
            return s;
        }
        var champ = b.Champion();
        if (champ != "")
        {
            var dec = DeciderRace(st.Races, champ);
            if (dec != null && dec.FullPlacement)
            {
                var s = new List<Standing>();
                int i = 0;
                foreach (var name in Go.Iter(dec.Pilots))
                {
                    s.Add(new Standing { Rank = i + 1, Pilot = name });
                    i++;
                }
                if (s.Count > 0 && s[0].Pilot == champ)
                    return s;
            }
            return new List<Standing> { new Standing { Rank = 1, Pilot = champ } };
        }
        return new List<Standing>();
    }

    /// <summary>
    /// Finds the latest-round complete, non-void race whose first winner is the champion. On equal
    /// rounds the later race in state order wins, because of the &gt;= comparison.
    /// </summary>
    internal static Race? DeciderRace(List<Race> races, string champ)
    {
        Race? best = null;
        foreach (var r in Go.Iter(races))
        {
            if (r == null || !r.IsComplete || r.IsVoid) continue;
            if (Go.Len(r.Winners) == 0 || r.Winners[0] != champ) continue;
            if (best == null || r.Round >= best.Round) best = r;
        }
        return best;
    }

    /// <summary>
    /// A null Wins map counts as 0 wins, and exactly one win is worded in the singular.
    /// </summary>
    static string AceDetail(ChaseTheAceState cta, string pilot)
    {
        var w = cta.Wins == null ? 0 : cta.Wins.Get(pilot);
        if (w == 1) return "1 win";
        return Go.Itoa(w) + " wins";
    }
}
