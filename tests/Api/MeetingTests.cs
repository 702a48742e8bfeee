/*
 * Syncs a meeting plan of two pilots, one round and one race into the event, first as a dry run
 * and then for real, and reads the meeting back.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.Api;

public class MeetingTests : ApiTest
{
    /// <summary>
    /// Pilots are keyed by externalId and the race seats them as ext:101 and ext:102, so the plan
    /// needs no ids from the host.
    /// </summary>
    internal static object Plan(bool dryRun) => new
    {
        pilots = new[] { new { externalId = 101, name = "Rotorhawk", channel = "R1" }, new { externalId = 102, name = "zipline", channel = "R3" } },
        rounds = new[]
        {
            new
            {
                externalId = 9001, eventType = "Race", name = "Winners Round 1",
                races = new[] { new { externalId = 5001, pilots = new[] { new { pilot = "ext:101", channel = "R1" }, new { pilot = "ext:102", channel = "R3" } } } },
            },
        },
        dryRun,
    };

    [Fact]
    public void MeetingIsReadAndSyncedFromAPlan()
    {
        var dry = Ok("POST", "meeting/sync", Plan(true));
        // Changed counts each item, so two pilots, one round and one race make 4, while the dry
        // run leaves the pilot list empty.
        Assert.Equal((true, 4), ((bool)dry["dryRun"], (int)dry["changed"]));
        Assert.Empty(Ok("GET", "pilots"));

        var done = Ok("POST", "meeting/sync", Plan(false));
        Assert.Equal(new[] { "created", "created" }, done["pilots"].Select(p => (string)p["action"]));
        Assert.Equal("created", (string)done["races"][0]["action"]);
        // Syncing the same plan a second time changes nothing.
        Assert.Equal(0, (int)Ok("POST", "meeting/sync", Plan(false))["changed"]);

        var meeting = Ok("GET", "meeting");
        Assert.Equal(new[] { "Rotorhawk", "zipline" }, meeting["pilots"].Select(p => (string)p["name"]));
        Assert.Equal(9001, (int)meeting["rounds"].Single()["externalId"]);
        var race = meeting["races"].Single();
        Assert.Equal((5001, 2), ((int)race["externalId"], race["pilots"].Count()));
        Assert.Equal(JTokenType.Array, race["laps"].Type);
        // Laps come as an array by default and as null with laps=false.
        Assert.Equal(JTokenType.Null, Ok("GET", "meeting?laps=false")["races"][0]["laps"].Type);

        // A plan pilot without an externalId is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, Send("POST", "meeting/sync", new { pilots = new[] { new { name = "NoId" } } }).Status);
    }
}
