/*
 * Runs the track view example with an output path, keeps the JSON report from its last line, then
 * loads the saved PNG as RGB bytes and deletes the file. Point reads an [x, y] pair from the
 * report, and Pixel reads the colour there.
 */
using Newtonsoft.Json.Linq;
using StbImageSharp;

namespace Backend.Tests.ThreeDee;

/// <summary>One run of the track view example under xvfb-run: its report and the frame it saved.</summary>
public sealed class TrackViewRun
{
    public JObject Report { get; }
    public ImageResult Frame { get; }

    public TrackViewRun(params string[] args)
    {
        string png = Path.Combine(Path.GetTempPath(), "trackview-" + Guid.NewGuid().ToString("N") + ".png");
        Report = Processes.RunUnderXvfb("ThreeDeeExample.dll", new[] { "--out", png }.Concat(args));
        using (var file = File.OpenRead(png)) Frame = ImageResult.FromStream(file, ColorComponents.RedGreenBlue);
        File.Delete(png);
    }

    public (int X, int Y) Point(string name) => ((int)Report[name][0], (int)Report[name][1]);

    public (byte R, byte G, byte B) Pixel((int X, int Y) p)
    {
        // Row-major with 3 bytes per pixel; in a frame 10 wide, (2, 1) starts at (1 × 10 + 2) × 3
        // = 36.
        int i = (p.Y * Frame.Width + p.X) * 3;
        return (Frame.Data[i], Frame.Data[i + 1], Frame.Data[i + 2]);
    }
}
