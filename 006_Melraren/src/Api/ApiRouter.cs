using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace Melraren.Api;

#region apiException

// Throw from a handler; carries the status and an error code.
public class ApiException : Exception
{
    public int Status { get; private set; }
    public string Code { get; private set; }

    public ApiException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    /// <summary>
    /// The message is built from what, so NotFound("Race") reads "Race not found".
    /// </summary>
    public static ApiException NotFound(string what) => new ApiException(404, "not_found", what + " not found");
    public static ApiException BadRequest(string message) => new ApiException(400, "bad_request", message);
    public static ApiException Conflict(string message) => new ApiException(409, "conflict", message);
}

#endregion

#region dispatch

// What a handler gets.
// Body is the raw request text;
// the handler decides whether it should parse it.
// Params are the {fields} the route captured.
public class ApiRequest
{
    public HttpListenerContext Context { get; set; }
    public string Method { get; set; }
    public Dictionary<string, string> Params { get; set; }
    public System.Collections.Specialized.NameValueCollection Query { get; set; }
    public string Body { get; set; }

    public ApiCaller Caller { get; set; }   // who's knocking

    public string Param(string name) =>
        Params != null && Params.TryGetValue(name, out var v) ? v : null;

    public Guid GuidParam(string name)
    {
        if (!Guid.TryParse(Param(name), out var g))
            throw ApiException.BadRequest($"'{name}' must be a GUID");
        return g;
    }

    // Parses the body as T.
    public T BodyAs<T>() where T : new()
    {
        // An empty or whitespace body gives a default T, so every field stays null or default and
        // a PATCH changes nothing.
        if (string.IsNullOrWhiteSpace(Body)) return new T();
        try
        {
            var token = Newtonsoft.Json.Linq.JToken.Parse(Body);
            // A JSON array or scalar that would still parse is turned away here so that it can't
            // bind as an empty object.
            if (token.Type != Newtonsoft.Json.Linq.JTokenType.Object)
                throw ApiException.BadRequest("the request body must be a JSON object");
            return token.ToObject<T>(ApiJson.Serializer);
        }
        catch (ApiException) { throw; }
        catch (Exception ex) { throw ApiException.BadRequest($"invalid JSON body: {ex.Message}"); }
    }

    // The same for a body that is a JSON array.
    public T BodyAsArray<T>()
    {
        try
        {
            // A missing body counts as an empty array, not as an error.
            var token = Newtonsoft.Json.Linq.JToken.Parse(string.IsNullOrWhiteSpace(Body) ? "[]" : Body);
            if (token.Type != Newtonsoft.Json.Linq.JTokenType.Array)
                throw ApiException.BadRequest("the request body must be a JSON array");
            return token.ToObject<T>(ApiJson.Serializer);
        }
        catch (ApiException) { throw; }
        catch (Exception ex) { throw ApiException.BadRequest($"invalid JSON body: {ex.Message}"); }
    }

    /// <summary>
    /// Handlers can change this; it starts as 200 no matter what the route's SuccessStatus is.
    /// </summary>
    public int Status { get; set; } = 200;
}

#endregion

#region router

public class ApiRoute
{
    private string[] segments;

    public string Method { get; set; }
    public string Template { get; set; }

    // Documentation, all of it optional.
    public string Tag { get; set; }
    public string Summary { get; set; }
    public string Description { get; set; }
    public Type RequestType { get; set; }
    public bool RequestIsArray { get; set; }
    public Type ResponseType { get; set; }
    public bool ResponseIsArray { get; set; }
    public string Example { get; set; }     // a full sample body, request or response
    public bool Writes { get; set; }
    public ApiRole Role { get; set; }  // who may call it
    public bool OffUIThread { get; set; }
    public int SuccessStatus { get; set; } = 200;
    public string[] QueryParams { get; set; } = new string[0];   // query strings like ?heat=
    public Func<ApiRequest, object> Handler { get; set; }

    /// <summary>
    /// Built once on first use, so Template has to be set before the route is matched and not
    /// changed after.
    /// </summary>
    public string[] Segments =>
        segments ?? (segments = Template.Split('/').Where(s => s.Length > 0).ToArray());

    // Names of the {params} in the template, in the order they appear in it.
    public IEnumerable<string> PathParams =>
        Segments.Where(s => s.StartsWith("{")).Select(s => s.Trim('{', '}'));

    // Segment-count match, literal segments compared ignoring case.
    // Captured values are taken as they stand in the path.
    public bool TryMatch(string[] path, out Dictionary<string, string> captured)
    {
        captured = null;
        if (path.Length != Segments.Length) return false;

        var found = new Dictionary<string, string>();
        for (int i = 0; i < path.Length; i++)
        {
            var seg = Segments[i];
            if (seg.StartsWith("{") && seg.EndsWith("}"))
            {
                // An empty captured value fails the match, although Segments itself never holds
                // empty parts.
                if (path[i].Length == 0) return false;
                // Only braces at both ends mark a capture; "{id" counts as a literal, while
                // PathParams would still list it.
                found[seg.Substring(1, seg.Length - 2)] = path[i];
            }
            else if (!string.Equals(seg, path[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        captured = found;
        return true;
    }
}

// Path + method dispatch. More specific templates (more literal segments) win.
public class ApiRouter
{
    private readonly List<ApiRoute> routes = new List<ApiRoute>();

    public IReadOnlyList<ApiRoute> Routes => routes;

    // Returns the route so the caller can go on setting it up.
    public ApiRoute Add(ApiRoute route)
    {
        routes.Add(route);
        return route;
    }

    public enum MatchResult { Matched, NotFound, MethodNotAllowed }

    // route/captured are only set on Matched.
    public MatchResult Match(string method, string[] path,
        out ApiRoute route, out Dictionary<string, string> captured)
    {
        route = null;
        captured = null;
        bool pathMatched = false;

        // Going through the routes in specificity order lets a literal route like "races/current"
        // win over "races/{id}".
        foreach (var r in routes.OrderByDescending(Specificity))
        {
            if (!r.TryMatch(path, out var c)) continue;
            pathMatched = true;
            if (string.Equals(r.Method, method, StringComparison.OrdinalIgnoreCase))
            {
                route = r;
                captured = c;
                return MatchResult.Matched;
            }
        }
        // A path that only matched under other methods gives MethodNotAllowed, so the caller can
        // send 405 and not 404.
        return pathMatched ? MatchResult.MethodNotAllowed : MatchResult.NotFound;
    }

    public IEnumerable<string> AllowedMethods(string[] path) =>
        routes.Where(r => r.TryMatch(path, out _)).Select(r => r.Method).Distinct();

    /// <summary>
    /// Each segment is a bit, leftmost most significant, with a literal as 1; "a/b/{x}" scores 6
    /// and "a/{x}/c" scores 5. Two routes that tie keep their add order, since OrderByDescending is
    /// stable.
    /// </summary>
    private static int Specificity(ApiRoute r)
    {
        int score = 0;
        foreach (var seg in r.Segments)
            score = score * 2 + (seg.StartsWith("{") ? 0 : 1);
        return score;
    }
}

#endregion
