/*
 * Turns a race format into diagram DTOs. The format's concrete type picks the bracket projection:
 * a single projection for elimination or qualifier formats, and one per bracket for mains
 * progression. FromProjection then converts each projection's projected race state into nodes
 * (races with seats) and edges (connectors labelled with source finishing ranks). Where a
 * predicted slot exists for a race and pilot, the seat shows the race and rank it will be fed from
 * instead of the pilot. In mains progression, race IDs get the bracket ID and a colon as a prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BracketEngine;
using Newtonsoft.Json;

namespace Melraren.Api;

/// <summary>Stage diagram data: races laid out by column and lane, and the flow between them.</summary>
public static class StageDiagrams
{
    /// <summary>One diagram per bracket for bracket progression; one for the other diagram formats.</summary>
    public static List<DiagramDto> Build(IRaceFormat f, Func<string, string> name)
    {
        var out_ = new List<DiagramDto>();
        if (f is EliminationFormat elim)
        {
            out_.Add(FromProjection(null, "", BracketDiagram.Elimination(elim.Bracket()), name));
            return out_;
        }

        if (f is QualifierFormat qual)
        {
            out_.Add(FromProjection(null, "", BracketDiagram.Qualifier(qual.Qual()), name));
            return out_;
        }

        // Mains progression gives one diagram per bracket, titled "Bracket X", with every ID
        // prefixed "X:".
        if (f is MainsProgressionFormat mp)
            foreach (var (bid, proj) in BracketDiagram.MainsProgression(mp.Mains()))
                out_.Add(FromProjection("Bracket " + bid, bid + ":", proj, name));
        // Any format not matched above returns an empty list.
        return out_;
    }

    private static DiagramDto FromProjection(string title, string prefix, BracketProjection p,
        Func<string, string> name)
    {
        // Filler races are dropped here, so connectors touching them are also skipped below,
        // because byId lacks them.
        var races = p.Projected.State().Races.Where(r => r.Bracket != "filler").ToList();
        var predicted = p.PredictedSlots ?? new Dictionary<string, Dictionary<string, PilotSlot>>();

        // Q adds the prefix only when it is missing: with prefix "A:", "W2-1" becomes "A:W2-1",
        // and "A:W2-1" stays as it is. An empty prefix leaves IDs unchanged.
        string Q(string raw) => raw.StartsWith(prefix) ? raw : prefix + raw;

        // Columns: each further Chase-the-Ace race moves one column on.
        var column = new Dictionary<string, int>();
        // The offset grows after each Chase-the-Ace race and is never reset. Two such races in
        // round 4, sorted CTA-1 then CTA-2, land in columns 4 and 5, and any chase race in a later
        // round is shifted as well.
        var chaseOffset = 0;
        foreach (var r in races.OrderBy(r => r.Round).ThenBy(r => BracketFlow.RaceSortKey(r.Id)))
            column[r.Id] = r.Bracket == "chase-the-ace"
                ? r.Round + chaseOffset++
                : r.Round;

        // The finishing order is winners then losers, so a pilot's Position is index + 1. For an
        // incomplete race the list is empty, so Position is 0.
        List<string> Finishing(Race r) => r.IsComplete
            ? (r.Winners ?? []).Concat(r.Losers ?? []).ToList()
            : [];

        // ToDictionary throws if two non-filler races share an ID.
        var byId = races.ToDictionary(r => r.Id);
        var nodes = new List<DiagramNodeDto>();
        foreach (var r in races)
        {
            predicted.TryGetValue(r.Id, out var preds);
            var fin = Finishing(r);
            var advanced = new HashSet<string>(r.Winners ?? []);
            var seats = new List<DiagramSeatDto>();
            // A predicted seat carries only its source race and rank. Otherwise the seat names the
            // pilot, with Position 0 when the pilot is not in the finishing order.
            foreach (var pid in r.Pilots ?? [])
                if (preds != null && preds.TryGetValue(pid, out var ps))
                    seats.Add(new() { FromRace = Q(ps.SourceRaceId), FromRank = ps.SourceRank });
                else
                    seats.Add(new()
                    {
                        PilotId = pid, Name = name(pid),
                        Position = fin.IndexOf(pid) is var i && i >= 0 ? i + 1 : 0,
                        Advanced = r.IsComplete && advanced.Contains(pid),
                    });

            nodes.Add(new DiagramNodeDto
            {
                Id = Q(r.Id), Column = column[r.Id],
                Lane = string.IsNullOrEmpty(r.Bracket) ? "winners" : r.Bracket,
                Label = r.Id, Seats = seats,
            });
        }

        var edges = new List<DiagramEdgeDto>();
        foreach (var c in p.Connectors ?? [])
        {
            if (!byId.ContainsKey(c.FromId) || !byId.ContainsKey(c.ToId)) continue;
            predicted.TryGetValue(c.ToId, out var predSlots);
            var fin = Finishing(byId[c.FromId]);
            // The SortedSet drops duplicate ranks and keeps them ascending. An edge whose pilots
            // have neither a finish nor a positive predicted rank keeps an empty Ranks list.
            var ranks = new SortedSet<int>();
            foreach (var pid in c.Pilots ?? [])
                if (predSlots != null && predSlots.TryGetValue(pid, out var ps))
                {
                    if (ps.SourceRank > 0) ranks.Add(ps.SourceRank);
                }
                else
                {
                    var i = fin.IndexOf(pid);
                    if (i >= 0) ranks.Add(i + 1);
                }

            edges.Add(new DiagramEdgeDto
                { From = Q(c.FromId), To = Q(c.ToId), Ranks = ranks.ToList() });
        }

        return new DiagramDto { Title = title, Nodes = nodes, Edges = edges };
    }
}
