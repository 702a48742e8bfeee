using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.Api;

/// <summary>The REST rules that slips broke (shared/gaps/slips.md R1–R8, A4–A6). A 3 s start countdown.</summary>
public class RestSlipTests : ApiTest
{
    public RestSlipTests() : base("3") { }

    /// <summary>R1: a refused pilot change changes nothing.</summary>
    [Fact]
    public void RefusedPilotChangeLeavesThePilot()
    {
        Ok("POST", "pilots", new { name = "Ann" }, HttpStatusCode.Created);
        Ok("POST", "pilots", new { name = "Ben", externalId = 8 }, HttpStatusCode.Created);
        Assert.Equal(HttpStatusCode.BadRequest, Send("PATCH", "pilots/Ann", new { name = "Annie", channel = "Z9" }).Status);
        Assert.Equal(HttpStatusCode.Conflict, Send("PATCH", "pilots/Ann", new { name = "Annie", aircraft = "whoop", externalId = 8 }).Status);
        var ann = Ok("GET", "pilots/Ann");
        Assert.Equal(("Ann", null, 0), ((string)ann["name"], (string)ann["aircraft"], (int)ann["externalId"]));
    }

    /// <summary>R2: a race refused for its target laps, or for a taken externalId, leaves no race or round behind.</summary>
    [Fact]
    public void RefusedRaceLeavesNothing()
    {
        AddPilots("Ann");
        Assert.Equal(HttpStatusCode.BadRequest, Send("POST", "races", new { pilots = new[] { new { pilot = "Ann" } }, targetLaps = 5000 }).Status);
        Assert.Empty(Ok("GET", "races"));
        Assert.Empty(Ok("GET", "rounds"));
        Ok("POST", "races", new { pilots = new[] { new { pilot = "Ann" } }, externalId = 5 }, HttpStatusCode.Created);
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", "races", new { pilots = new[] { new { pilot = "Ann" } }, externalId = 5 }).Status);
        Assert.Single(Ok("GET", "rounds"));
    }

    /// <summary>R3: deleted races are not listed.</summary>
    [Fact]
    public void DeletedRacesAreNotListed()
    {
        AddPilots("Ann");
        string kept = AddRace("Ann"), gone = AddRace("Ann");
        Ok("DELETE", $"races/{gone}");
        Assert.Equal(new[] { kept }, Ok("GET", "races").Select(r => (string)r["id"]));
        Assert.Single(Ok("GET", "races?pilot=Ann"));
    }

    /// <summary>R4: a new race is not made current during the current race's start countdown.</summary>
    [Fact]
    public void NewRaceIsNotSelectedDuringTheCountdown()
    {
        AddPilots("Ann", "Ben");
        string first = (string)Ok("POST", "races", new { pilots = new[] { new { pilot = "Ann" } }, makeCurrent = true }, HttpStatusCode.Created)["id"];
        Assert.Equal("starting", (string)Ok("POST", "race-control/start")["state"]);
        Assert.Equal(HttpStatusCode.Conflict, Send("POST", "races", new { pilots = new[] { new { pilot = "Ben" } }, makeCurrent = true }).Status);
        Assert.Equal(first, (string)Ok("GET", "race-control")["currentRace"]["id"]);
    }

    /// <summary>R7: a plan that a race's line-up refuses saves nothing at all.</summary>
    [Fact]
    public void RefusedMeetingPlanSavesNothing()
    {
        Ok("PUT", "event/channels", new { channels = new[] { "R1", "R7", "F8" } });
        // Zed is in the pilot database, not in the event.
        string zed = (string)Ok("POST", "pilots", new { name = "Zed" }, HttpStatusCode.Created)["id"];
        Ok("DELETE", $"pilots/{zed}");
        object Plan(params object[] seats) => new
        {
            pilots = new[] { new { externalId = 101, name = "Rotorhawk" }, new { externalId = 102, name = "zipline" } },
            rounds = new[] { new { externalId = 9001, races = new[] { new { externalId = 5001, pilots = seats } } } },
        };
        var plans = new[]
        {
            (Plan(new { pilot = "ext:101" }, new { pilot = Guid.NewGuid().ToString() }), HttpStatusCode.NotFound),
            (Plan(new { pilot = "ext:101" }, new { pilot = "rotorhawk" }), HttpStatusCode.BadRequest),
            (Plan(new { pilot = "Zed" }, new { pilot = zed }), HttpStatusCode.BadRequest),
            (Plan(new { pilot = "ext:101", channel = "R7" }, new { pilot = "ext:102", channel = "F8" }), HttpStatusCode.BadRequest),
            (Plan(new { pilot = "ext:101" }, new { pilot = "ext:102" }, new { pilot = "Cat" }, new { pilot = "Dee" }), HttpStatusCode.BadRequest),
        };
        foreach (var (plan, status) in plans)
        {
            Assert.Equal(status, Send("POST", "meeting/sync", plan).Status);
            Assert.Empty(Ok("GET", "pilots"));
            Assert.Empty(Ok("GET", "rounds"));
        }
    }

    /// <summary>R8: the documented error codes include every code the API sends.</summary>
    [Fact]
    public void ErrorCodesAreAllDocumented()
    {
        var codes = Ok("GET", "openapi.json")["components"]["schemas"]["ApiErrorDto"]["properties"]["code"]["enum"].Select(c => (string)c);
        Assert.Contains("not_available", codes);
        Assert.Contains("upstream", codes);
        Assert.Contains("obs_unavailable", codes);
    }

    /// <summary>A4: the shipped role example and texts name the role key the API takes.</summary>
    [Fact]
    public void DocumentedRoleKeyIsAccepted()
    {
        var paths = Ok("GET", "openapi.json")["paths"];
        var example = paths["/api/v1/users/{userId}"]["patch"]["requestBody"]["content"]["application/json"]["example"];
        Assert.Contains("`seeder`", (string)paths["/api/v1/users"]["post"]["description"]);
        string id = (string)Ok("POST", "users", new { name = "Sam", role = "operator" }, HttpStatusCode.Created)["id"];
        Assert.Equal("seeder", (string)Ok("PATCH", $"users/{id}", example)["role"]);
        var (_, error) = Send("POST", "users", new { name = "Kim", role = "none" });
        Assert.Contains("seeder, operator or admin", (string)error["error"]);
    }

    /// <summary>A5: changing one's password ends every session, the caller's too, as the route says.</summary>
    [Fact]
    public void PasswordChangeEndsTheCallersSessionAsDocumented()
    {
        Assert.Contains("the caller's included", (string)Ok("GET", "openapi.json")["paths"]["/api/v1/auth/password"]["post"]["description"]);
        Ok("POST", "users", new { name = "Alex", role = "seeder", password = "correct horse" }, HttpStatusCode.Created);
        string token = (string)Ok("POST", "auth/login", new { name = "Alex", password = "correct horse" })["token"];
        Ok("POST", "auth/password", new { currentPassword = "correct horse", newPassword = "battery staple" }, token: token);
        Assert.NotEqual("session", (string)Ok("GET", "auth/me", token: token)["via"]);
    }

    /// <summary>A6: a secret sent as an object or array is a bad request.</summary>
    [Fact]
    public void SecretOfTheWrongTypeIsABadRequest()
    {
        Assert.Equal(HttpStatusCode.BadRequest, Send("PATCH", "settings/website", new { password = new { a = 1 } }).Status);
        Assert.Equal(HttpStatusCode.BadRequest, Send("PATCH", "settings/website", new { password = new[] { 1 } }).Status);
    }
}
