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
        Run = new TrackViewRun("--pick", Gate.X + "," + Gate.Y, "--pick", "5,5");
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
        Assert.Equal(new[] { "Gate 2", null }, view.Run.Report["picks"].Select(p => (string)p));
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
