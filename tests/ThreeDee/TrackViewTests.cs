using Microsoft.Xna.Framework;
using RaceLib;
using ThreeDee.Entities;
using Xunit;

namespace Backend.Tests.ThreeDee;

/// <summary>The example's frame from its own camera, and what it reports of it.</summary>
public sealed class DefaultView
{
    public TrackViewRun Run { get; }
    public (int X, int Y) Gate { get; }

    public DefaultView()
    {
        var first = new TrackViewRun();
        Gate = first.Point("gate");
        // The third pick is on the far half of the dive body's top, above where a box of the legs alone would end.
        var dive = first.Point("diveTop");
        Run = new TrackViewRun("--pick", Gate.X + "," + Gate.Y, "--pick", "5,5", "--pick", dive.X + "," + (dive.Y - 4));
    }
}

/// <summary>The 3D track view as the example hosts it (drawn under xvfb-run).</summary>
public class TrackViewTests : IClassFixture<DefaultView>
{
    private static readonly (byte, byte, byte) Sky = (100, 149, 237);
    private readonly DefaultView view;

    public TrackViewTests(DefaultView view) { this.view = view; }

    private static bool Orange((byte R, byte G, byte B) c) => c.R > c.B + 60 && c.G > c.B;

    [Fact]
    public void DrawingColoursTheGateAndLeavesTheSkyClear()
    {
        Assert.True(Orange(view.Run.Pixel(view.Gate)), "the gate is drawn where it stands");
        Assert.Equal(Sky, view.Run.Pixel((5, 5)));
    }

    [Fact]
    public void PickingFindsTheGateAndNothingInTheSky()
    {
        Assert.Equal(new[] { "Gate 2", null, "Dive" }, view.Run.Report["picks"].Select(p => (string)p));
    }

    [Fact]
    public void LabelSitsAtTheGatesProjectedPosition()
    {
        var report = view.Run.Report;
        Assert.True((bool)report["label"]["OnScreen"]);
        float[] label = report["label"]["bounds"].Select(v => (float)v).ToArray(), node = report["view"]["bounds"].Select(v => (float)v).ToArray();
        float[] target = report["view"]["target"].Select(v => (float)v).ToArray(), gate = report["view"]["gate"].Select(v => (float)v).ToArray();
        Assert.Equal(node[0] + gate[0] / target[0] * node[2], label[0] + label[2] / 2, 1.5);
        Assert.Equal(node[1] + gate[1] / target[1] * node[3], label[1] + label[3] / 2, 1.5);
    }

    /// <summary>Slip 1: every triangle of a model part is drawn, the dive's top among them.</summary>
    [Fact]
    public void ModelsAreDrawnWhole()
    {
        var top = view.Run.Pixel(view.Run.Point("diveTop"));
        Assert.True(top.B > top.G + 30 && top.R > top.G, $"the dive's top is drawn purple, not {top}");
    }

    /// <summary>Slip 2: an entity away from the origin is drawn when the camera looks at it and the origin is out of view.</summary>
    [Fact]
    public void EntitiesAwayFromTheOriginAreNotCulled()
    {
        var close = new TrackViewRun("--camera", "8,3,2", "--target", "8,1,-6");
        Assert.True(Orange(close.Pixel(close.Point("gate"))), "the gate is drawn");

        // Entities without a box of their own are drawn too: the flight path's lime arrows above the
        // gate, the editor's lime rotation handle at its foot (the small view below is left out).
        var side = new TrackViewRun("--camera", "14,4,-2", "--target", "8,0,-8");
        int gateY = side.Point("gate").Y, viewTop = (int)(float)side.Report["view"]["bounds"][1];
        var lime = Enumerable.Range(0, viewTop).SelectMany(y => Enumerable.Range(0, side.Frame.Width).Select(x => (x, y)))
            .Where(p => side.Pixel(p) is var c && c.G > c.R + 60 && c.G > c.B + 60).ToList();
        Assert.Contains(lime, p => p.y < gateY - 50);
        Assert.Contains(lime, p => p.y > gateY);
    }

    /// <summary>Slip 4: facing a direction turns forward onto it.</summary>
    [Fact]
    public void FaceDirectionTurnsForwardOntoTheDirection()
    {
        foreach (var direction in new[] { Vector3.Right, Vector3.Normalize(new Vector3(1, 0, 1)), Vector3.Backward })
        {
            var facing = Vector3.Transform(Vector3.Forward, global::ThreeDee.Maths.Maths.FaceDirection(direction, Vector3.Up));
            Assert.True(Vector3.Distance(direction, facing) < 1e-4f, $"{direction} gave {facing}");
        }
    }

    private class PathProbe : FlightPathEntity
    {
        public PathProbe(TrackFlightPath path) : base(null, null, path) { }
        public IEnumerable<Arrow> Arrows => children.OfType<Arrow>();
    }

    /// <summary>The closing finish ends the last sector where the path comes back to it: the sectors add up to the path, no arrows stacked.</summary>
    [Fact]
    public void SectorsOfAClosedTrackAddUpToThePath()
    {
        var (gate, dive) = (RaceLib.TrackElement.ElementTypes.Gate, RaceLib.TrackElement.ElementTypes.Dive);
        var path = new TrackFlightPath();
        path.SetTrackElements(new[] { (gate, 0, 0), (gate, 8, -6), (dive, 0, -12), (gate, -8, -6), (gate, 0, 0) }
            .Select(e => new RaceLib.TrackElement { ElementType = e.Item1, Position = new Vector3(e.Item2, 0, e.Item3) }));
        var probe = new PathProbe(path);
        probe.AddPath();
        Assert.Equal(3, probe.Sectors.Length);
        Assert.Equal(probe.Length, probe.Sectors.Sum(s => s.Length), 3);
        Assert.Equal(probe.Arrows.Count(), probe.Arrows.Select(a => a.Position).Distinct().Count());
    }

    /// <summary>Slip 12: arrows point the way the path goes, also straight along +Z.</summary>
    [Fact]
    public void ArrowsPointAlongThePath()
    {
        var path = new TrackFlightPath();
        path.SetTrackElements(new[] { 0, 10, 20 }.Select(z => new RaceLib.TrackElement { ElementType = RaceLib.TrackElement.ElementTypes.Gate, Position = new Vector3(0, 0, z) }));
        var probe = new PathProbe(path);
        probe.AddPath();
        Assert.Equal(20, probe.Arrows.Count());
        Assert.All(probe.Arrows, a => Assert.True(Vector3.TransformNormal(Vector3.Forward, a.Transform).Z > 0.99f, $"{Vector3.TransformNormal(Vector3.Forward, a.Transform)}"));
    }
}
