using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Melraren.Api;

/// <summary>Who the caller is.</summary>
[Doc("Who the caller is.")]
public class AccessMeDto
{
    /// <summary>What the caller may change.</summary>
    [Doc("What the caller may change.", Values = new[] { "none", "seeder", "operator", "admin" })]
    public string Role { get; set; }
    /// <summary>The user's name, "This computer" or FPV_API_TOKEN; empty when not signed in.</summary>
    [Doc("The user's name, \"This computer\" or FPV_API_TOKEN; empty when not signed in.")]
    public string Name { get; set; }
    /// <summary>How the caller was recognised.</summary>
    [Doc("How the caller was recognised.", Values = new[] { "this-computer", "session", "key", "environment-token", "anonymous" })]
    public string Via { get; set; }
    /// <summary>The signed-in user's ID.</summary>
    [Doc("The signed-in user's ID.")]
    public Guid? UserId { get; set; }
    /// <summary>Whether the caller may manage web users.</summary>
    [Doc("Whether the caller may manage web users.")]
    public bool CanManageUsers { get; set; }
    /// <summary>Whether the request came from the FPVTrackside machine's own browser or a program on it.</summary>
    [Doc("Whether the request came from the FPVTrackside machine's own browser or a program on it.")]
    public bool OnThisMachine { get; set; }
    /// <summary>The roles a user can have, lowest first.</summary>
    [Doc("The roles a user can have, lowest first.")]
    public List<RoleDto> Roles { get; set; }
}

/// <summary>A role a web user can have.</summary>
[Doc("A role a web user can have.")]
public class RoleDto
{
    /// <summary>Role key.</summary>
    [Doc("Role key.", Example = "operator")] public string Key { get; set; }
    /// <summary>Role name.</summary>
    [Doc("Role name.")] public string Name { get; set; }
    /// <summary>What it allows.</summary>
    [Doc("What it allows.")] public string Description { get; set; }
}

/// <summary>Sign in as a web user.</summary>
[Doc("Sign in as a web user.")]
public class LoginRequest
{
    /// <summary>User name (not case-sensitive).</summary>
    [Doc("User name (not case-sensitive).", Required = true)] public string Name { get; set; }
    /// <summary>Password.</summary>
    [Doc("Password.", Required = true)] public string Password { get; set; }
}

/// <summary>A signed-in session.</summary>
[Doc("A signed-in session.")]
public class LoginDto
{
    /// <summary>Session token.</summary>
    [Doc("Send as 'Authorization: Bearer <token>'. Keep it private.")] public string Token { get; set; }
    /// <summary>When the session ends.</summary>
    [Doc("When the session ends.")] public DateTime Expires { get; set; }
    /// <summary>The signed-in user.</summary>
    [Doc("The signed-in user.")] public UserDto User { get; set; }
    /// <summary>The user's role.</summary>
    [Doc("The user's role.", Values = new[] { "seeder", "operator", "admin" })] public string Role { get; set; }
}

/// <summary>Change your own password.</summary>
[Doc("Change your own password.")]
public class PasswordChangeRequest
{
    /// <summary>The password now.</summary>
    [Doc("The password now.", Required = true)] public string CurrentPassword { get; set; }
    /// <summary>The new password (at least 8 characters).</summary>
    [Doc("The new password (at least 8 characters).", Required = true)] public string NewPassword { get; set; }
}

/// <summary>A web user.</summary>
[Doc("A web user.")]
public class UserDto
{
    /// <summary>User ID.</summary>
    [Doc("User ID.")] public Guid Id { get; set; }
    /// <summary>Name, used to sign in.</summary>
    [Doc("Name, used to sign in.")] public string Name { get; set; }
    /// <summary>Role.</summary>
    [Doc("Role.", Values = new[] { "seeder", "operator", "admin" })] public string Role { get; set; }
    /// <summary>A disabled user can't sign in and their keys don't work.</summary>
    [Doc("A disabled user can't sign in and their keys don't work.")] public bool Disabled { get; set; }
    /// <summary>Whether the user can sign in with a password (otherwise API keys only).</summary>
    [Doc("Whether the user can sign in with a password (otherwise API keys only).")] public bool HasPassword { get; set; }
    /// <summary>When the user was added.</summary>
    [Doc("When the user was added.")] public DateTime Created { get; set; }
    /// <summary>The user's API keys (the keys themselves are never shown again).</summary>
    [Doc("The user's API keys (the keys themselves are never shown again).")] public List<KeyDto> Keys { get; set; }
}

/// <summary>An API key, without the key itself.</summary>
[Doc("An API key, without the key itself.")]
public class KeyDto
{
    /// <summary>Key ID.</summary>
    [Doc("Key ID.")] public Guid Id { get; set; }
    /// <summary>What the key is for.</summary>
    [Doc("What the key is for.")] public string Label { get; set; }
    /// <summary>The start of the key, to tell keys apart.</summary>
    [Doc("The start of the key, to tell keys apart.")] public string Prefix { get; set; }
    /// <summary>When the key was made.</summary>
    [Doc("When the key was made.")] public DateTime Created { get; set; }
}

/// <summary>Add a web user.</summary>
[Doc("Add a web user.")]
public class UserCreateRequest
{
    /// <summary>Name, used to sign in.</summary>
    [Doc("Name, used to sign in.", Required = true)] public string Name { get; set; }
    /// <summary>Role.</summary>
    [Doc("Role.", Required = true, Values = new[] { "seeder", "operator", "admin" })] public string Role { get; set; }
    /// <summary>Password, at least 8 characters. Leave out for a user who only uses API keys.</summary>
    [Doc("Password, at least 8 characters. Leave out for a user who only uses API keys.")] public string? Password { get; set; }
}

/// <summary>Change a web user. Fields left out are unchanged.</summary>
[Doc("Change a web user. Fields left out are unchanged.")]
public class UserPatchRequest
{
    /// <summary>New name.</summary>
    [Doc("New name.")] public string? Name { get; set; }
    /// <summary>New role.</summary>
    [Doc("New role.", Values = new[] { "seeder", "operator", "admin" })] public string? Role { get; set; }
    /// <summary>New password, at least 8 characters.</summary>
    [Doc("New password, at least 8 characters.")] public string? Password { get; set; }
    /// <summary>Disable or re-enable the user.</summary>
    [Doc("Disable or re-enable the user.")] public bool? Disabled { get; set; }
}

/// <summary>Make an API key.</summary>
[Doc("Make an API key.")]
public class KeyCreateRequest
{
    /// <summary>What the key is for.</summary>
    [Doc("What the key is for.", Example = "Club dashboard")] public string Label { get; set; }
}

/// <summary>A new API key.</summary>
[Doc("A new API key.")]
public class KeyCreatedDto
{
    /// <summary>The key. Send as 'Authorization: Bearer <key>'. Shown only once.</summary>
    [Doc("The key. Send as 'Authorization: Bearer <key>'. Shown only once.")] public string Key { get; set; }
    /// <summary>The key's details.</summary>
    [Doc("The key's details.")] public KeyDto Info { get; set; }
}

/// <summary>Who may make changes.</summary>
[Doc("Who may make changes.")]
public class AccessSettingsDto
{
    /// <summary>People on the FPVTrackside machine act as Admin without signing in.</summary>
    [Doc("People on the FPVTrackside machine act as Admin without signing in.")] public bool TrustThisMachine { get; set; }
    /// <summary>Whether that trust applies now (it always does while there is no Admin user).</summary>
    [Doc("Whether that trust applies now (it always does while there is no Admin user).")] public bool TrustInEffect { get; set; }
    /// <summary>Whether an enabled Admin user exists.</summary>
    [Doc("Whether an enabled Admin user exists.")] public bool HasAdmin { get; set; }
    /// <summary>Whether the FPV_API_TOKEN environment variable is set (it acts as Admin).</summary>
    [Doc("Whether the FPV_API_TOKEN environment variable is set (it acts as Admin).")] public bool EnvironmentTokenSet { get; set; }
    /// <summary>The roles a user can have, lowest first.</summary>
    [Doc("The roles a user can have, lowest first.")] public List<RoleDto> Roles { get; set; }
}

/// <summary>Change who may make changes.</summary>
[Doc("Change who may make changes.")]
public class AccessSettingsRequest
{
    /// <summary>Let people on the FPVTrackside machine act as Admin without signing in.</summary>
    [Doc("Let people on the FPVTrackside machine act as Admin without signing in.")] public bool? TrustThisMachine { get; set; }
}

/// <summary>
/// Works out who is calling and what they may change, from a bearer token, the FPV_API_TOKEN
/// variable, or trust in the machine's own browser.
/// </summary>
public static class ApiAuth
{
    /// <summary>Environment variable holding a shared token (acts as an Admin). Optional.</summary>
    public const string TokenVariable = "FPV_API_TOKEN";

    /// <summary>The configured shared token, if any.</summary>
    public static string[] ConfiguredTokens()
    {
        // An unset or empty variable yields no tokens, so an empty FPV_API_TOKEN can never match
        // anything.
        var raw = Environment.GetEnvironmentVariable(TokenVariable);
        if (string.IsNullOrEmpty(raw)) return new string[0];
        return new[] { raw! };
    }

    /// <summary>The bearer token presented on a request, if any.</summary>
    public static string? PresentedToken(HttpListenerContext context)
    {
        // "Bearer " is matched case-insensitively; its seven characters are cut off and the rest
        // trimmed, so "bearer  abc " gives "abc".
        var header = context.Request.Headers["Authorization"];
        if (!string.IsNullOrEmpty(header) && header!.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return header.Substring(7).Trim();
        // Without a Bearer header the X-Api-Token header is used as it stands, untrimmed; it is
        // null when absent.
        return context.Request.Headers["X-Api-Token"];
    }

    /// <summary>Whether the presented token matches any allowed token (constant time).</summary>
    public static bool TokenMatches(string? presented, string[] configured)
    {
        // A missing or empty token never matches, even when the configured list would otherwise
        // allow it.
        if (string.IsNullOrEmpty(presented)) return false;
        var presentedBytes = Encoding.UTF8.GetBytes(presented!);
        bool ok = false;
        foreach (var raw in configured)
        {
            // FixedTimeEquals needs equal lengths to compare, so a length mismatch is settled
            // first; every configured token is checked and none ends the loop early.
            var bytes = Encoding.UTF8.GetBytes(raw);
            if (bytes.Length == presentedBytes.Length
                && CryptographicOperations.FixedTimeEquals(bytes, presentedBytes)) ok = true; // no short-circuit
        }
        return ok;
    }

    /// <summary>Whether the request came from a private or loopback address.</summary>
    public static bool IsLocal(HttpListenerContext context)
    {
        // Reading IsLocal can throw on a request whose connection is already gone, which counts
        // here as not local.
        try { return context.Request.IsLocal; } catch { return false; }
    }

    /// <summary>
    /// Whether the request is the FPVTrackside machine's own browser, opening its own pages:
    /// a private or loopback address, a user interface that claims to be the same site (or
    /// claims nothing at all; Chromium browsers label navigation that way, any page may not
    /// forge the label, and where there is none the Origin must match) and a Host naming
    /// this machine. A phone on the network, and a web page sent here by a malicious site,
    /// claim another site and nowhere; anything else (another program on the machine) gets
    /// none of it.
    /// </summary>
    public static bool IsTrustedLocal(HttpListenerContext context)
    {
        // All three checks must pass: a local address, a same-site or unlabelled request, and a
        // Host naming this machine.
        if (!IsLocal(context)) return false;
        var fetchSite = context.Request.Headers["Sec-Fetch-Site"];
        var origin = context.Request.Headers["Origin"];
        var host = context.Request.Headers["Host"];
        // With no Url the scheme falls back to "http" for the Origin comparison.
        if (!IsSameSiteRequest(fetchSite, origin, host, context.Request.Url?.Scheme ?? "http")) return false;
        return NamesThisMachine(context.Request.Url?.Host);
    }

    /// <summary>Whether a request's declared origin is the same site as its address (per its Host header).</summary>
    public static bool IsSameSiteRequest(string? fetchSite, string? origin, string? host, string scheme)
    {
        // A request that labels nothing says nothing either, and a page can't say that of itself.
        if (!string.IsNullOrEmpty(fetchSite)
            && !fetchSite!.Equals("same-origin", StringComparison.OrdinalIgnoreCase)
            && !fetchSite!.Equals("none", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrEmpty(origin))
        {
            // An Origin with no Host header to compare against is refused rather than trusted.
            if (string.IsNullOrEmpty(host)) return false;
            return string.Equals(origin!.TrimEnd('/'), scheme + "://" + host, StringComparison.OrdinalIgnoreCase);
        }
        // No Origin at all passes, as for a plain navigation where the browser sends none.
        return true;
    }

    /// <summary>Whether a request's Host header names this machine (loopback, a literal address, or the machine's own names).</summary>
    public static bool NamesThisMachine(string? host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        // Brackets come off IPv6 literals and a trailing dot off fully qualified names, so "[::1]"
        // and "localhost." both match.
        host = host!.Trim('[', ']').TrimEnd('.');
        // Any literal IP address counts as naming this machine, since the caller's address has
        // already been checked as local.
        if (IPAddress.TryParse(host, out _)) return true;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        var machine = Environment.MachineName;
        // Without a machine name only literal addresses and localhost are accepted.
        if (string.IsNullOrEmpty(machine)) return false;
        return host.Equals(machine, StringComparison.OrdinalIgnoreCase)
            || host.Equals(machine + ".local", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The caller's role: a signed-in session, an API key, FPV_API_TOKEN, or the machine's own browser.</summary>
    public static ApiCaller Identify(HttpListenerContext context)
    {
        // A presented token is tried first, so a signed-in user or key takes priority over machine
        // trust, even when that trust would give Admin.
        var presented = PresentedToken(context);
        if (!string.IsNullOrEmpty(presented))
        {
            var user = ApiUsers.Resolve(presented!);
            // User sessions and keys are looked up before the environment token, so a user
            // credential that happens to equal FPV_API_TOKEN resolves as that user.
            if (user != null) return user;
            if (TokenMatches(presented, ConfiguredTokens()))
                return new ApiCaller { Role = ApiRole.Admin, Via = "environment-token" };
        }
        // A token that resolves to nothing still falls through to machine trust, so the machine's
        // own browser keeps Admin with a stale session.
        if (ApiUsers.TrustThisMachine && IsTrustedLocal(context))
            return new ApiCaller { Role = ApiRole.Admin, Via = "this-computer" };
        return ApiCaller.Anonymous;
    }

    /// <summary>Whether a caller may change things at all.</summary>
    public static bool CanWrite(HttpListenerContext context) => Identify(context).Role > ApiRole.None;

    /// <summary>Raises a suitable error unless the caller has the needed role.</summary>
    public static ApiCaller Require(HttpListenerContext context, ApiRole needed)
    {
        var caller = Identify(context);
        // Roles are compared by their enum order, so a higher role satisfies any lower
        // requirement.
        if (caller.Role >= needed) return caller;
        if (caller.Role == ApiRole.None)
        {
            // A sign-in or key the caller did send, but that didn't resolve (signed out, expired, a user since
            // removed or disabled, or a key since revoked): say so, or pointing at /auth/login makes no sense
            // to someone already signed in.
            if (!string.IsNullOrEmpty(PresentedToken(context)))
                throw new ApiException(401, "unauthorized", "that sign-in or key isn't valid any more (signed out, expired or removed); sign in again");
            throw new ApiException(401, "unauthorized",
                "sign in first (POST /api/v1/auth/login), or send an API key as 'Authorization: Bearer <key>'");
        }
        // Name may be empty here, as for the machine's own browser, which leaves the message
        // starting with " is".
        throw new ApiException(403, "forbidden", caller.Name + " is " + RoleName(caller.Role) + "; this needs " + RoleName(needed));
    }

    /// <summary>Role name for messages.</summary>
    public static string RoleName(ApiRole role) => role switch
    {
        ApiRole.Seeder => "Seeder",
        ApiRole.Operator => "Operator",
        ApiRole.Admin => "Admin",
        _ => "read only"
    };

    /// <summary>The role key used in JSON and the web pages ("none", "seeder", "operator", "admin").</summary>
    public static string RoleKey(ApiRole role) => role == ApiRole.None ? "none" : role.ToString().ToLowerInvariant();

    /// <summary>Parses a role key; throws for anything else.</summary>
    public static ApiRole ParseRole(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "seeder" => ApiRole.Seeder,
        "operator" => ApiRole.Operator,
        "admin" => ApiRole.Admin,
        _ => throw ApiException.BadRequest("role must be seeder, operator or admin"),
    };

    /// <summary>
    /// The caller's address as text, or empty when it can't be read.
    /// </summary>
    public static string RemoteAddress(HttpListenerContext context)
    {
        try
        {
            var ip = context.Request.RemoteEndPoint?.Address;
            if (ip == null) return "";
            // Present IPv4-mapped addresses (as a dual-stack listener reports them) as plain IPv4.
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            return ip.ToString();
        }
        catch { return ""; }
    }
}
