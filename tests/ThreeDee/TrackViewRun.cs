using System.Diagnostics;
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
        var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        foreach (var arg in new[] { "-a", "dotnet", Path.Combine(AppContext.BaseDirectory, "ThreeDeeExample.dll"), "--out", png }.Concat(args))
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120_000) || process.ExitCode != 0 || !File.Exists(png))
            throw new InvalidOperationException("the track view example failed:\n" + output + error.Result);
        Report = JObject.Parse(output.Trim().Split('\n').Last());
        using (var file = File.OpenRead(png)) Frame = ImageResult.FromStream(file, ColorComponents.RedGreenBlue);
        File.Delete(png);
    }

    public (int X, int Y) Point(string name) => ((int)Report[name][0], (int)Report[name][1]);

    public (byte R, byte G, byte B) Pixel((int X, int Y) p)
    {
        int i = (p.Y * Frame.Width + p.X) * 3;
        return (Frame.Data[i], Frame.Data[i + 1], Frame.Data[i + 2]);
    }
}
