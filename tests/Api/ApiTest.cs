using System.Net;
using Newtonsoft.Json.Linq;

namespace Backend.Tests.Api;

/// <summary>Each test gets its own host program with a fresh event.</summary>
public abstract class ApiTest : IDisposable
{
    protected readonly HostServer Server;

    protected ApiTest(string startDelaySeconds = "0.3") { Server = new HostServer(startDelaySeconds); }

    protected JToken Ok(string method, string path, object body = null, HttpStatusCode status = HttpStatusCode.OK, string token = null) =>
        Server.Ok(method, path, body, status, token);

    protected (HttpStatusCode Status, JToken Body) Send(string method, string path, object body = null, string token = null) =>
        Server.Send(method, path, body, token);

    protected void AddPilots(params string[] names)
    {
        foreach (var name in names) Ok("POST", "pilots", new { name }, HttpStatusCode.Created);
    }

    /// <summary>A new race with these pilots on free channels.</summary>
    protected string AddRace(params string[] pilots) =>
        (string)Ok("POST", "races", new { pilots = pilots.Select(p => new { pilot = p }) }, HttpStatusCode.Created)["id"];

    /// <summary>Selects and starts the race, waits out the countdown, adds each pilot's lap-line crossings (ms after the start) and ends it.</summary>
    protected void Fly(string raceId, IDictionary<string, int[]> crossings)
    {
        Ok("PUT", "race-control/current", new { raceId });
        Ok("POST", "race-control/start");
        while ((string)Ok("GET", "race-control")["state"] != "running") Thread.Sleep(50);
        foreach (var (pilot, times) in crossings)
            foreach (var ms in times) Ok("POST", $"races/{raceId}/laps", new { pilot, raceTimeMs = ms }, HttpStatusCode.Created);
        Ok("POST", "race-control/stop");
    }

    /// <summary>Flies a stage race's linked race with its pilots crossing the line in the given order (none: no crossings).</summary>
    protected void FlyStageRace(JToken stageRace, params string[] order) =>
        Fly((string)stageRace["fpvRaceId"], order.Select((pilot, i) => (pilot, times: new[] { 1000 + 100 * i, 8000 + 100 * i })).ToDictionary(x => x.pilot, x => x.times));

    public void Dispose() => Server.Dispose();
}
