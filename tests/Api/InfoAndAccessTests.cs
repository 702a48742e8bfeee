/*
 * Checks the info, OpenAPI and docs routes, then the access rules: sign-in sessions, password
 * changes, API keys tied to web users with roles, and the switch that stops trusting calls from
 * this machine. Requests without a token are answered as admin through that trust until it is
 * switched off, which is why most calls here carry no token. The last test starts a second host of
 * its own with a prepared users file.
 */
using System.Net;
using Xunit;

namespace Backend.Tests.Api;

public class InfoAndAccessTests : ApiTest
{
    [Fact]
    public void InfoOpenApiAndDocsAreServed()
    {
        // An empty path asks for the API root; with no token the caller gets the admin role.
        var info = Ok("GET", "");
        Assert.Equal(1, (int)info["apiVersion"]);
        Assert.Equal("admin", (string)info["role"]);
        var openApi = Ok("GET", "openapi.json");
        // The OpenAPI document names the running host, without its trailing slash, as its server.
        Assert.Equal(Server.BaseUrl.TrimEnd('/'), (string)openApi["servers"][0]["url"]);
        Assert.NotNull(openApi["paths"]["/api/v1/stages/{stageId}/sync"]["post"]);
        var docs = Server.SendText("GET", "docs");
        Assert.Equal(HttpStatusCode.OK, docs.Status);
        Assert.Contains("/api/v1/openapi.json", docs.Body);
        // Unknown static files and unknown API paths both get 404; the API one carries a not_found
        // error code.
        Assert.Equal(HttpStatusCode.NotFound, Server.SendText("GET", "console/missing.js").Status);
        var (status, error) = Send("GET", "no/such/thing");
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal("not_found", (string)error["code"]);
    }

    [Fact]
    public void SignInWhoAmIChangePasswordAndSignOut()
    {
        Ok("POST", "users", new { name = "Alex", role = "operator", password = "correct horse" }, HttpStatusCode.Created);
        // A wrong password is 401; the right one returns a session token.
        Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", "auth/login", new { name = "Alex", password = "wrong horse" }).Status);
        string token = (string)Ok("POST", "auth/login", new { name = "Alex", password = "correct horse" })["token"];
        var me = Ok("GET", "auth/me", token: token);
        Assert.Equal(("operator", "Alex", "session"), ((string)me["role"], (string)me["name"], (string)me["via"]));

        // Changing the password needs the current one: a wrong one is refused with 403, and
        // afterwards only the new password signs in.
        Assert.Equal(HttpStatusCode.Forbidden, Send("POST", "auth/password", new { currentPassword = "nope nope", newPassword = "battery staple" }, token).Status);
        Ok("POST", "auth/password", new { currentPassword = "correct horse", newPassword = "battery staple" }, token: token);
        Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", "auth/login", new { name = "Alex", password = "correct horse" }).Status);
        string again = (string)Ok("POST", "auth/login", new { name = "Alex", password = "battery staple" })["token"];
        Ok("POST", "auth/logout", token: again);
        // The ended session no longer identifies Alex; the call falls back to this machine's trust.
        Assert.Equal("this-computer", (string)Ok("GET", "auth/me", token: again)["via"]);
    }

    [Fact]
    public void WebUsersAndApiKeysCarryTheirRole()
    {
        // Sam is created without a password, so here only an API key acts as him.
        string id = (string)Ok("POST", "users", new { name = "Sam", role = "seeder" }, HttpStatusCode.Created)["id"];
        var created = Ok("POST", $"users/{id}/keys", new { label = "dashboard" }, HttpStatusCode.Created);
        string key = (string)created["key"];
        // The key text is returned under key; the key's own id is under info and is what the
        // delete below uses.
        Assert.StartsWith("ftk_", key);
        Assert.Equal("seeder", (string)Ok("GET", "auth/me", token: key)["role"]);
        // A seeder may not change the event: that needs an operator.
        Assert.Equal(HttpStatusCode.Forbidden, Send("PATCH", "event", new { name = "x" }, key).Status);
        Assert.Single(Ok("GET", "users"));

        // Once the key is deleted it no longer identifies Sam, and the call falls back to this
        // machine's trust, as after sign-out.
        Ok("DELETE", $"users/{id}/keys/{created["info"]["id"]}");
        Assert.Equal("this-computer", (string)Ok("GET", "auth/me", token: key)["via"]);
        Ok("DELETE", $"users/{id}");
        Assert.Empty(Ok("GET", "users"));
        // A second delete of the same user is 404.
        Assert.Equal(HttpStatusCode.NotFound, Send("DELETE", $"users/{id}").Status);
    }

    [Fact]
    public void DistrustingThisMachineNeedsAnAdminThenMakesCallersSignIn()
    {
        // Switching trust off is refused with 409 while no admin user exists.
        Assert.Equal(HttpStatusCode.Conflict, Send("PATCH", "access", new { trustThisMachine = false }).Status);
        Ok("POST", "users", new { name = "Alex", role = "admin", password = "correct horse" }, HttpStatusCode.Created);
        var settings = Ok("PATCH", "access", new { trustThisMachine = false });
        // trustInEffect is false right after the change, and hasAdmin confirms the admin just
        // made.
        Assert.False((bool)settings["trustInEffect"]);
        Assert.True((bool)settings["hasAdmin"]);

        // From now on anonymous calls, even reading the access settings, get 401; the admin's
        // session token lets them through.
        Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", "pilots", new { name = "Ann" }).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, Send("GET", "access").Status);
        string token = (string)Ok("POST", "auth/login", new { name = "Alex", password = "correct horse" })["token"];
        Ok("POST", "pilots", new { name = "Ann" }, HttpStatusCode.Created, token);
        Assert.False((bool)Ok("GET", "access", token: token)["trustThisMachine"]);
    }

    /// <summary>A users file that doesn't parse lets nobody in as Admin and is not written over.</summary>
    [Fact]
    public void UnreadableUsersFileTrustsNobodyAndIsKept()
    {
        const string broken = "{ \"Users\": [ { \"Name\": \"Alex\", ";
        // The users file is written before the second host starts, as JSON cut off mid-object; the
        // using disposes this host at the end of the test.
        using var server = new HostServer("0.3", data => File.WriteAllText(Path.Combine(data, "WebUsers.json"), broken));
        // Only Created is ruled out, as no exact refusal status is required; the file must still
        // hold the broken text unchanged.
        Assert.NotEqual(HttpStatusCode.Created, server.Send("POST", "users", new { name = "Sam", role = "admin", password = "correct horse" }).Status);
        Assert.Equal(broken, File.ReadAllText(Path.Combine(server.DataDirectory, "WebUsers.json")));
    }
}
