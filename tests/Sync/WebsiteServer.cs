/*
 * Starts the website as a separate dotnet process on a loopback port. Before the start it seeds a
 * new temporary data directory with JSON records and files: two clubs with one user and one event
 * each, a release entry, and one supporter and one sponsor with image files. The static GUIDs are
 * made once per test run, so tests and fixtures can name the seeded clubs, events and pilots. The
 * constructor blocks until the process reports that it listens. Dispose kills the process tree and
 * deletes the data directory.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using RaceLib;

namespace Backend.Tests.Sync;

/// <summary>
/// The stand-in website in its own process on a free loopback port, with two clubs, their users and
/// an event each, a newer release, a supporter and a sponsor.
/// </summary>
public sealed class WebsiteServer : IDisposable
{
    /// <summary>
    /// Random for each run and shared by every instance in that run.
    /// </summary>
    public static readonly Guid WingClub = Guid.NewGuid(), OtherClub = Guid.NewGuid(), ClubNight = Guid.NewGuid(), OtherNight = Guid.NewGuid();
    public static readonly Guid Ann = Guid.NewGuid(), Ben = Guid.NewGuid();

    private readonly Process process;

    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "website-" + Guid.NewGuid().ToString("N"));
    public string Url { get; }

    public WebsiteServer()
    {
        Url = Processes.FreeLoopbackUrl();
        Directory.CreateDirectory(Path.Combine(DataDirectory, "records"));
        Directory.CreateDirectory(Path.Combine(DataDirectory, "files", "sponsors"));
        Directory.CreateDirectory(Path.Combine(DataDirectory, "files", "thumbs", "2026"));
        File.WriteAllText(Path.Combine(DataDirectory, "files", "sponsors", "props.png"), "props logo");
        File.WriteAllText(Path.Combine(DataDirectory, "files", "thumbs", "2026", "gerry.png"), "gerry's face");
        // The thumbnail URL is built on this server's own Url and points at the thumbnail file
        // written above.
        Write("records/WebPatreon.json", new JArray(new JObject { ["ID"] = Guid.NewGuid(), ["Name"] = "Generous Gerry", ["ThumbURL"] = Url + "thumbs/2026/gerry.png" }));
        // The file name is relative to the sponsors folder written above.
        Write("records/WebSponsor.json", new JArray(new JObject { ["ID"] = Guid.NewGuid(), ["Name"] = "Props Inc", ["Filename"] = "/sponsors/props.png" }));
        Write("releases.json", new JArray(new JObject
        {
            ["Version"] = "9.0.0", ["FileVersions"] = new JArray("9.0.0.5"), ["Installers"] = new JObject { ["Windows"] = new JArray("setup-9.0.0.5.deb") }, ["Disabled"] = false,
        }));
        // One user per club; the tests' login strings must match these entries.
        Write("users.json", new JArray(User("ann", "secret", WingClub), User("bob", "hunter2", OtherClub)));
        Write("clubs.json", new JArray(new JObject { ["ID"] = WingClub, ["Name"] = "Wing Club" }, new JObject { ["ID"] = OtherClub, ["Name"] = "Other Club" }));
        // Channels are looked up by their band text, so the seeded IDs are those the host
        // resolves.
        Channel r1 = Channel.AllChannels.First(c => c.GetBandChannelText() == "R1"), r2 = Channel.AllChannels.First(c => c.GetBandChannelText() == "R2");
        // Only the first event has laps, channels and seats; the other club's event has just an
        // ID, a name and a club.
        Write("records/Event.json", new JArray(
            new JObject
            {
                ["ID"] = ClubNight, ["Name"] = "Club Night", ["Start"] = new DateTime(2026, 12, 1), ["Laps"] = 5, ["Pblaps"] = 2, ["ClubID"] = WingClub,
                ["Channels"] = new JArray(new JObject { ["Channel"] = r1.ID }, new JObject { ["Channel"] = r2.ID }),
                ["PilotChannels"] = new JArray(Seat(Ann, "Ann", r2), Seat(Ben, "Ben", r1)),
            },
            new JObject { ["ID"] = OtherNight, ["Name"] = "Other Night", ["ClubID"] = OtherClub }));

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Website.dll"), "--data", DataDirectory, "--listen", Url }) start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        // It says when it listens; nothing connects before that (see HostServer).
        if (process.StandardOutput.ReadLine()?.StartsWith("Website on") != true) throw new InvalidOperationException("the website did not start: " + process.StandardError.ReadToEnd());
        // Both streams are drained in the background so the server cannot stall on a full pipe.
        _ = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
    }

    private static JObject User(string name, string password, Guid club) => new JObject { ["Name"] = name, ["Password"] = password, ["ClubID"] = club };

    /// <summary>
    /// The pilot's GUID doubles as the seat's ID.
    /// </summary>
    private static JObject Seat(Guid pilot, string name, Channel channel) =>
        new JObject { ["ID"] = pilot, ["Channel"] = channel.ID, ["Pilot"] = new JObject { ["ID"] = pilot, ["Name"] = name } };

    public void Write(string file, JArray items) => File.WriteAllText(Path.Combine(DataDirectory, file), items.ToString());

    public void Dispose()
    {
        // Kill(true) ends the whole process tree; the exception for an already exited process is
        // ignored.
        try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { }
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }
}
