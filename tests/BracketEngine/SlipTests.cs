using BracketEngine;
using Xunit;

namespace Backend.Tests.BracketEngine;

/// <summary>The bracket engine's rules that slips broke (shared/gaps/slips.md B1–B12).</summary>
public class SlipTests
{
    private static List<string> Field(int n) => Enumerable.Range(1, n).Select(i => "p" + i).ToList();

    private static FormatConfig Config(int n, int perRace, int advance, Action<FormatConfig> setup = null)
    {
        var cfg = new FormatConfig { PilotCount = n, PilotNames = Field(n), PilotsPerRace = perRace, PilotsToAdvance = advance, AceWinsRequired = 2 };
        setup?.Invoke(cfg);
        return cfg;
    }

    /// <summary>Runs ready races, lowest round first, each finished in the order the placement gives (lowest seed first by default).</summary>
    private static IRaceFormat Play(IRaceFormat format, Func<RaceView, IList<string>> placement = null, int races = 200)
    {
        for (int n = 0; n < races && !format.IsComplete(); n++)
        {
            var race = format.Races().Where(r => !r.IsComplete && !r.IsVoid && r.Pilots?.Count > 0).OrderBy(r => r.Round).FirstOrDefault();
            if (race == null) break;
            format.ApplyPlacement(race.Id, placement?.Invoke(race) ?? race.Pilots.OrderByDescending(p => int.Parse(p[1..])).ToList());
        }
        return format;
    }

    /// <summary>
    /// B1–B3: with more than half of each race advancing, building finishes and, race by race, every
    /// pilot who goes on (and every winners-side loser, where losers get a second chance) is seated
    /// in a later race.
    /// </summary>
    [Fact]
    public void WideAdvanceShapesKeepEveryPilotAndFinishBuilding()
    {
        var kinds = new (string Kind, Action<FormatConfig> Setup, bool SecondChance)[]
        {
            ("elimination", c => { c.EliminationType = "single"; c.FinalsFormat = ""; }, false),
            ("elimination", c => { c.EliminationType = "double"; c.FinalsFormat = FinalsFormat.GrandFinal; }, true),
            ("qualifier", null, true),
            ("mainsprogression", c => { c.PilotsPerMain = 8; c.BumpUp = 2; }, true),
        };
        var problems = new List<string>();
        foreach (var (perRace, advance) in new[] { (3, 2), (4, 3) })
        foreach (var (kind, setup, secondChance) in kinds)
        for (int n = 5; n <= 16; n++)
        {
            var build = Task.Run(() => Play(RaceFormats.Create(kind, Config(n, perRace, advance, setup))));
            if (!build.Wait(TimeSpan.FromSeconds(5))) { problems.Add($"{kind} {n}/{perRace}/{advance} never finishes"); continue; }
            var format = build.Result;
            if (!format.IsComplete()) { problems.Add($"{kind} {n}/{perRace}/{advance} stops before the end"); continue; }
            var races = format.Races();
            foreach (var race in races.Where(r => r.IsComplete && !r.IsVoid))
            {
                string main = race.Id.Contains(':') ? race.Id[..race.Id.IndexOf(':')] : "";
                var later = races.Where(r => r.Id.StartsWith(main) && r.Round > race.Round).ToList();
                bool last = later.Count == 0 || race.Id.EndsWith("FINAL") || race.Id.StartsWith("GF");
                var goOn = last ? new List<string>() : (race.Winners ?? new()).ToList();
                if (secondChance && race.GroupLabel.Contains("Winners")) goOn.AddRange(race.Losers ?? new());
                foreach (var pilot in goOn.Where(p => !later.Any(r => r.Pilots?.Contains(p) == true)))
                    problems.Add($"{kind} {n}/{perRace}/{advance}: {pilot} of {race.Id} is lost");
            }
        }
        Assert.Empty(problems);
    }

    /// <summary>B4: a losers race is numbered after the winners race that feeds it, so running it locks that race's result.</summary>
    [Fact]
    public void QualifierLosersRaceComesAfterItsFeeder()
    {
        var format = RaceFormats.Create("qualifier", Config(5, 4, 2));
        var rounds = format.Races().ToDictionary(r => r.Id, r => r.Round);
        Assert.True(rounds["L1-1"] > rounds["W2-1"]);
        foreach (var id in new[] { "W1-1", "W1-2", "W2-1", "L1-1" })
            format.ApplyPlacement(id, format.Races().Single(r => r.Id == id).Pilots);
        Assert.False(format.CanEditRace("W2-1", out string reason));
        Assert.Contains("L1-1", reason);
    }

    private static IRaceFormat QualifierWithChase()
    {
        var format = RaceFormats.Create("qualifier", Config(5, 4, 2, c => c.QualifierCTA = true));
        foreach (var id in new[] { "W1-1", "W1-2", "W2-1", "L1-1" })
            format.ApplyPlacement(id, format.Races().Single(r => r.Id == id).Pilots);
        return format;
    }

    private static void Win(IRaceFormat format, string heat, string winner) => format.ApplyPlacement(heat, new[] { winner });

    /// <summary>B6: editing or resetting a qualifier's chase heat takes back the win it counted.</summary>
    [Fact]
    public void QualifierChaseEditAndResetTakeBackWins()
    {
        var format = QualifierWithChase();
        Win(format, "CTA-1", "p1");
        format.EditRace("CTA-1", new[] { "p2" });
        Win(format, "CTA-2", "p1");
        Assert.Equal("", ((QualifierFormat)format).Qual().State().ChaseTheAce.Champion);
        Assert.False(format.IsComplete());

        // After the chase is won, a heat can still be corrected, which reopens the chase.
        Win(format, "CTA-3", "p1");
        Assert.True(format.IsComplete());
        format.EditRace("CTA-3", new[] { "p2" });
        Assert.Equal("p2", ((QualifierFormat)format).Qual().State().ChaseTheAce.Champion);
        format.ResetRace("CTA-3");
        Assert.False(format.IsComplete());
        Assert.Contains(format.Races(), r => r.Id == "CTA-4" && !r.IsComplete);
    }

    /// <summary>B7: winners-only chase results keep fewer points better, so a pilot who won a heat ranks above those who won none.</summary>
    [Fact]
    public void WinnersOnlyChaseResultsRankHeatWinnersFirst()
    {
        var single = RaceFormats.Create("elimination", Config(4, 4, 2, c => { c.EliminationType = "single"; c.FinalsFormat = FinalsFormat.ChaseTheAce; }));
        Win(single, "CTA-1", "p2");
        Win(single, "CTA-2", "p1");
        Win(single, "CTA-3", "p1");
        Assert.Equal(new[] { "p1", "p2", "p3", "p4" }, single.Standings().Select(s => s.Pilot).Distinct());

        var qualifier = QualifierWithChase();
        var finalists = qualifier.Races().Single(r => r.Id == "CTA-1").Pilots;
        Win(qualifier, "CTA-1", finalists[3]);
        Win(qualifier, "CTA-2", finalists[0]);
        Win(qualifier, "CTA-3", finalists[0]);
        Assert.Equal(new[] { finalists[0], finalists[3] }, qualifier.Standings().Take(2).Select(s => s.Pilot));
    }

    /// <summary>B9: with a chase-the-ace final, the last winners round is the semifinal; races are numbered as their ids.</summary>
    [Fact]
    public void SingleEliminationTitlesCountBackFromTheChase()
    {
        var format = RaceFormats.Create("elimination", Config(16, 4, 2, c => { c.EliminationType = "single"; c.FinalsFormat = FinalsFormat.ChaseTheAce; }));
        var titles = format.Races().ToDictionary(r => r.Id, r => r.Title);
        Assert.Equal("Semifinal — Race 2", titles["R2-2"]);
        Assert.Equal("Quarterfinal — Race 3", titles["race-3"]);
        Assert.Equal("Chase the Ace — Heat 1", titles["CTA-1"]);
    }

    /// <summary>B10: the qualifier final's title says how many it takes.</summary>
    [Fact]
    public void QualifierFinalTitleSaysHowManyQualify()
    {
        Assert.Equal("Final — Top 6 Qualify", RaceFormats.Create("qualifier", Config(12, 6, 3)).Races().Single(r => r.Id == "FINAL").Title);
        Assert.Equal("Final — Top 3 Qualify", RaceFormats.Create("qualifier", Config(3, 4, 2)).Races().Single().Title);
    }

    /// <summary>B12: chase-the-ace finalists are the side's best, not the first names in race order.</summary>
    [Fact]
    public void ChaseFinalistsAreTheBestOfEachSide()
    {
        var format = Play(RaceFormats.Create("elimination", Config(16, 4, 3, c => { c.EliminationType = "double"; c.FinalsFormat = FinalsFormat.ChaseTheAce; })),
            race => race.Pilots.OrderBy(p => int.Parse(p[1..])).ToList(), races: 11);
        var finalists = format.Races().Single(r => r.Id == "CTA-1").Pilots;
        Assert.Equal(new[] { "p1", "p2" }, finalists.Take(2));
    }
}
