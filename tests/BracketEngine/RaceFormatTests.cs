using BracketEngine;
using Xunit;

namespace Backend.Tests.BracketEngine;

/// <summary>
/// Each race format plays 8 pilots at 4 per race / 2 advance to its end, the way the stages drive
/// the engine: state saved and restored between results, the top seed winning every race.
/// </summary>
public class RaceFormatTests
{
    internal static readonly List<string> Pilots = Enumerable.Range(1, 8).Select(i => "p" + i).ToList();

    internal static FormatConfig Config(Action<FormatConfig> setup = null)
    {
        var cfg = new FormatConfig { PilotCount = 8, PilotNames = Pilots.ToList(), PilotsPerRace = 4, PilotsToAdvance = 2, AceWinsRequired = 2 };
        setup?.Invoke(cfg);
        return cfg;
    }

    /// <summary>Flies every ready race, lowest round first, with the pilots finishing in seed order.</summary>
    internal static IRaceFormat Play(string kind, FormatConfig cfg, Func<RaceView, IList<string>> placement = null)
    {
        var format = RaceFormats.Create(kind, cfg);
        for (int n = 0; n < 100 && !format.IsComplete(); n++)
        {
            var race = format.Races().Where(r => !r.IsComplete && !r.IsVoid && r.Pilots?.Count > 0).OrderBy(r => r.Round).First();
            format.ApplyPlacement(race.Id, placement?.Invoke(race) ?? race.Pilots.OrderBy(Pilots.IndexOf).ToList());
            format = RaceFormats.FromState(kind, cfg, format.StateJson());
        }
        Assert.True(format.IsComplete());
        Assert.All(format.Races(), r => Assert.True(r.IsComplete || r.IsVoid, r.Id + " is left waiting"));
        return format;
    }

    static void AssertEnd(IRaceFormat format, string champion)
    {
        Assert.Equal(champion, format.Champion());
        var seeds = Pilots.Select((p, i) => (p, i)).ToDictionary(x => x.p, x => x.i);
        Assert.Equal(Pilots, RaceFormats.FinalOrdering(format, seeds).Select(s => s.Pilot));
    }

    [Theory]
    [InlineData("single", "")]
    [InlineData("double", FinalsFormat.GrandFinal)]
    [InlineData("double", FinalsFormat.ChaseTheAce)]
    public void EliminationPlaysToItsChampion(string type, string finals) =>
        AssertEnd(Play("elimination", Config(c => { c.EliminationType = type; c.FinalsFormat = finals; })), "p1");

    /// <summary>GF-2 is void once the winners-side finalist wins GF-1, and needed again when GF-1 is reset or goes the other way.</summary>
    [Fact]
    public void GrandFinalResetIsPlayedOnlyAfterALosersSideWin()
    {
        var format = Play("elimination", Config(c => { c.EliminationType = "double"; c.FinalsFormat = FinalsFormat.GrandFinal; }));
        RaceView Gf(string id) => format.Races().Single(r => r.Id == id);
        format.ResetRace("GF-1");
        Assert.False(Gf("GF-2").IsVoid);
        format.ApplyPlacement("GF-1", Gf("GF-1").Pilots.OrderByDescending(Pilots.IndexOf).ToList());
        Assert.False(Gf("GF-2").IsVoid);
        Assert.Equal(2, Gf("GF-2").Pilots.Count);
    }

    /// <summary>An edit of a run race that the engine refuses leaves its result, and the races it fed, as they were.</summary>
    [Theory]
    [InlineData("elimination")]
    [InlineData("qualifier")]
    public void RefusedEditKeepsTheResult(string kind)
    {
        var format = RaceFormats.Create(kind, Config(c => c.EliminationType = "double"));
        var first = format.Races().Where(r => r.Pilots?.Count > 0).OrderBy(r => r.Round).First();
        format.ApplyPlacement(first.Id, first.Pilots);
        string before = format.StateJson();
        Assert.Throws<BracketException>(() => format.EditRace(first.Id, first.Pilots.Take(1).ToList()));
        Assert.Equal(before, format.StateJson());
    }

    [Fact]
    public void QualifierRanksTheFieldWithoutAChampion() => AssertEnd(Play("qualifier", Config()), "");

    [Fact]
    public void BracketProgressionPlaysToItsChampion() =>
        AssertEnd(Play("mainsprogression", Config(c => { c.PilotsPerMain = 16; c.BumpUp = 4; })), "p1");

    [Fact]
    public void LadderPlaysToItsChampion() => AssertEnd(Play("ladder", Config()), "p1");

    [Fact]
    public void PointsMainsPlayToTheirChampion() =>
        AssertEnd(Play("mains", Config(c => { c.Mains = ["A"]; c.Rounds = 3; c.Direction = "descending"; c.PointsTable = new() { [1] = 25, [2] = 18, [3] = 15, [4] = 12 }; })), "p1");

    [Fact]
    public void UnknownFormatKindIsRefused() =>
        Assert.Contains("unknown format", Assert.Throws<BracketException>(() => RaceFormats.Create("swiss", Config())).Message);
}
