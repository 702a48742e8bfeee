/*
 * Exposes a Qual engine through IRaceFormat. New builds the engine from the qualifier fields of a
 * FormatConfig, FromState and RestoreState rebuild it from saved BracketState JSON, and the race
 * operations pass straight through to the engine. Standings ranks the qualified pilots by list
 * order, and Races turns each race into a RaceView with a generated title and an edit flag.
 */
using System.Collections.Generic;

namespace BracketEngine;

// QualifierFormat adapts Qual to the race format contract. Standings() returns the
// qualified pilot list in order.
//
// Qual() and State() return the underlying engine's live references without
// defensive copies. Callers that need an independent snapshot should use StateJson().
public class QualifierFormat : IRaceFormat
{
    /// <summary>
    /// RestoreState replaces this field, so a reference taken from Qual() before a restore still
    /// points at the old engine.
    /// </summary>
    private Qual q;

    private QualifierFormat(Qual q) => this.q = q;

    /// <summary>
    /// Only the qualifier fields are mapped: QualifierCTA becomes CTA, QualifierPhotoSeed becomes
    /// PhotoSeed and PilotsToAdvance becomes Advance. PilotNames is passed on by reference.
    /// </summary>
    internal static QualConfig QualifierConfig(FormatConfig cfg) => new()
    {
        PilotCount = cfg.PilotCount,
        PilotNames = cfg.PilotNames,
        CTA = cfg.QualifierCTA,
        AceWinsRequired = cfg.AceWinsRequired,
        PhotoSeed = cfg.QualifierPhotoSeed,
        PilotsPerRace = cfg.PilotsPerRace,
        Advance = cfg.PilotsToAdvance,
    };

    public static QualifierFormat New(FormatConfig cfg) =>
        new(BracketEngine.Qual.New(QualifierConfig(cfg)));

    public static QualifierFormat FromState(FormatConfig cfg, string? raw)
    {
        // A null or empty state means nothing has been saved yet, so a fresh engine is built and
        // no decoding happens.
        if (string.IsNullOrEmpty(raw)) return New(cfg);
        var st = EliminationFormat.DecodeState(raw);
        return new QualifierFormat(BracketEngine.Qual.FromState(QualifierConfig(cfg), st));
    }

    public Qual Qual() => q;

    public string Kind => "qualifier";
    public string LayoutKind => "bracket-grid";

    public BracketState State() => q.State();

    public string StateJson() => BracketJson.Serialize(q.State());
    public void RestoreState(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return;
        var st = EliminationFormat.DecodeState(raw);
        // The rebuild uses the current engine's config, not a FormatConfig, so the settings the
        // engine was created with carry over; an empty raw leaves the engine unchanged.
        q = BracketEngine.Qual.FromState(q.Cfg(), st);
    }

    public void ApplyPlacement(string raceId, IList<string> placement) => q.ApplyPlacement(raceId, placement);
    public bool CanEditRace(string raceId, out string reason) => q.CanEditRace(raceId, out reason);
    public void EditRace(string raceId, IList<string> placement) => q.EditRace(raceId, placement);
    public void ResetRace(string raceId) => q.ResetRace(raceId);

    public string Champion() => "";

    public bool IsComplete() => q.IsComplete();

    public IReadOnlyList<Standing> Standings()
    {
        var q2 = q.Qualified();
        var out_ = new List<Standing>();
        int i = 0;
        foreach (var p in Go.Iter(q2))
        {
            // Rank is the 1-based list position, so the third qualified pilot gets Rank 3. A null
            // qualified list gives empty standings.
            out_.Add(new Standing { Rank = i + 1, Pilot = p, Detail = "Qualified" });
            i++;
        }
        return out_;
    }

    public IReadOnlyList<RaceView> Races()
    {
        var st = q.State();
        var titles = QualRaceTitles(st);
        var out_ = new List<RaceView>();
        foreach (var r in Go.Iter(st.Races))
        {
            bool canEdit = false;
            // The engine is asked about editing only for completed races; a race that is not
            // complete always gets CanEdit false.
            if (r.IsComplete)
            {
                canEdit = q.CanEditRace(r.Id, out _);
            }
            titles.TryGetValue(r.Id, out var title);
            out_.Add(new RaceView
            {
                Id = r.Id,
                Round = r.Round,
                GroupLabel = QualSlotLabel(r.Bracket),
                Title = title ?? "",
                Pilots = Go.Copy(r.Pilots),
                Winners = Go.Copy(r.Winners),
                Losers = Go.Copy(r.Losers),
                IsComplete = r.IsComplete,
                FullPlacement = r.FullPlacement,
                IsVoid = r.IsVoid,
                ExpectedWinners = q.ExpectedWinners(r),
                CanEdit = canEdit,
            });
        }
        return out_;
    }

    internal static string QualSlotLabel(string slot) => slot switch
    {
        "winners" => "Winners",
        "losers" => "Redemption",
        "grand-final" => "Final",
        "chase-the-ace" => "Chase the Ace",
        _ => slot,
    };

    /// <summary>
    /// Works in two passes. The first pass counts races per (bracket, round) and stores each race's
    /// 1-based position in its group. The second pass writes the titles, so every group's size is
    /// already known.
    /// </summary>
    internal static Dictionary<string, string> QualRaceTitles(BracketState state)
    {
        // Walk state.Races in declaration order, counting per-(bracket, round) group size.
        var group = new Dictionary<(string Bracket, int Round), int>();
        var index = new Dictionary<string, int>();
        foreach (var r in Go.Iter(state.Races))
        {
            var key = (r.Bracket, r.Round);
            group.TryGetValue(key, out var n);
            group[key] = n + 1;
            index[r.Id] = n + 1;
        }
        var out_ = new Dictionary<string, string>();
        foreach (var r in Go.Iter(state.Races))
        {
            int ordinal = index[r.Id];
            bool multi = group[(r.Bracket, r.Round)] > 1;
            string title;
            switch (r.Bracket)
            {
                case "winners":
                    title = "Winners Round " + Go.Itoa(r.Round);
                    break;
                case "losers":
                    title = "Redemption Round " + Go.Itoa(r.Round);
                    break;
                case "grand-final":
                    // Grand-final titles come from FinalTarget and never get a race suffix. For
                    // example, FinalTarget 4 gives "Final — Top 4 Qualify".
                    out_[r.Id] = "Final — Top " + Go.Itoa(r.FinalTarget) + " Qualify";
                    continue;
                case "chase-the-ace":
                    // Chase-the-ace heats always show their ordinal, even when the group has only
                    // one heat.
                    out_[r.Id] = "Final (Chase the Ace) — Heat " + Go.Itoa(ordinal);
                    continue;
                default:
                    title = QualSlotLabel(r.Bracket);
                    break;
            }
            // A suffix is added only when a group holds more than one race: two round-1 winners
            // races become "Winners Round 1 — Race 1" and "— Race 2", while a single one stays
            // "Winners Round 1".
            if (multi)
            {
                title += " — Race " + Go.Itoa(ordinal);
            }
            out_[r.Id] = title;
        }
        return out_;
    }
}
