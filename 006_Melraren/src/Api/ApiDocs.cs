/*
 * Turns a set of ApiRoute descriptions into one OpenAPI 3.0.3 JSON document, and reads embedded
 * console files for serving. OpenApi walks the routes grouped by path and builds one operation per
 * route. It calls SchemaFor for request, response and error bodies. SchemaFor and PropertySchema
 * recurse through DTO properties and register each DTO once in a dictionary shared by the whole
 * OpenApi call, and that dictionary finally becomes the document's component schemas. ConsoleFile
 * stands apart from the rest and maps a file name to an assembly resource and a content type.
 */
using Newtonsoft.Json.Linq;
using RaceLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melraren.Api
{
    /// <summary>
    /// Builds the OpenAPI document and serves the console files. The document is generated from
    /// the routes and the DTOs' [Doc] attributes.
    /// </summary>
    public static class ApiDocs
    {
        /// <summary>The names of the event types.</summary>
        public static IEnumerable<string> EventTypeNames()
        {
            // Enum.GetValues yields a value for each name, so names sharing one value would turn
            // into the same string more than once; Distinct keeps each string once.
            return Enum.GetValues(typeof(RaceLib.EventTypes)).Cast<RaceLib.EventTypes>()
                .Where((t) => t != (RaceLib.EventTypes)(-1))
                .Select((t) => t.ToString()).Distinct();
        }

        /// <summary>
        /// Returns the document as indented JSON text. Path keys are the route templates under
        /// RestApi.Prefix, and baseUrl is written as the only server entry, so clients resolve
        /// those paths against it.
        /// </summary>
        public static string OpenApi(IEnumerable<ApiRoute> routes, string baseUrl)
        {
            // Shared by every SchemaFor call while this document is built, keyed by the DTO's
            // short type name; whatever it holds at the end becomes components.schemas.
            Dictionary<string, JObject> schemas = new Dictionary<string, JObject>();
            JObject paths = new JObject();

            // An empty template maps to the prefix itself, so no trailing slash is produced.
            foreach (var item in routes.GroupBy((r) => "/" + RestApi.Prefix + (r.Template.Length > 0 ? "/" + r.Template : "")))
            {
                // One path item per distinct path; each route in the group adds the operation for
                // its own method.
                JObject pathItem = new JObject();
                foreach (ApiRoute route in item)
                {
                    JObject op = new JObject
                    {
                        ["tags"] = new JArray(route.Tag),
                        ["summary"] = route.Summary,
                        ["operationId"] = OperationId(route),
                    };

                    string description = route.Description ?? "";
                    // Only roles above None get the role note and a security block; routes open
                    // to everyone are documented as open.
                    if (route.Role > ApiRole.None)
                    {
                        // Only Admin gets no "or higher". With an empty description the text
                        // starts with two newlines, which Trim removes, so the role sentence then
                        // stands alone.
                        description = (description + "\n\nNeeds the **" + ApiAuth.RoleName(route.Role) + "** role"
                            + (route.Role < ApiRole.Admin ? " or higher" : "") + ": sign in, send an API key, or call from the FPVTrackside machine.").Trim();
                    }
                    if (description.Length > 0) op["description"] = description;

                    // Path parameters come first and are always required; query parameters follow
                    // and are optional. Every parameter is typed as a plain string.
                    JArray parameters = new JArray();
                    foreach (string p in route.PathParams)
                    {
                        parameters.Add(new JObject
                        {
                            ["name"] = p,
                            ["in"] = "path",
                            ["required"] = true,
                            ["schema"] = new JObject { ["type"] = "string" },
                            ["description"] = ParamDescription(p),
                        });
                    }
                    foreach (string p in route.QueryParams)
                    {
                        parameters.Add(new JObject
                        {
                            ["name"] = p,
                            ["in"] = "query",
                            ["required"] = false,
                            ["schema"] = new JObject { ["type"] = "string" },
                            ["description"] = QueryDescription(p),
                        });
                    }
                    // Operations without any parameters get no parameters key at all, rather than
                    // an empty array.
                    if (parameters.Count > 0) op["parameters"] = parameters;

                    if (route.RequestType != null)
                    {
                        JObject schema = SchemaFor(route.RequestType, schemas);
                        // For array bodies the DTO schema becomes the items of an array schema;
                        // with PilotDto as the request type this gives {type: array, items: {$ref:
                        // #/components/schemas/PilotDto}}.
                        if (route.RequestIsArray) schema = new JObject { ["type"] = "array", ["items"] = schema };
                        JObject content = new JObject { ["schema"] = schema };
                        // Example is JSON text; JToken.Parse throws on text that is not valid
                        // JSON, which aborts building the whole document.
                        if (route.Example != null) content["example"] = JToken.Parse(route.Example);
                        op["requestBody"] = new JObject
                        {
                            ["required"] = true,
                            ["content"] = new JObject { ["application/json"] = content },
                        };
                    }

                    JObject responses = new JObject();
                    // Any SuccessStatus other than 201 is labelled OK, and the status number
                    // becomes the response key, such as "200" or "201".
                    JObject okResponse = new JObject { ["description"] = route.SuccessStatus == 201 ? "Created" : "OK" };
                    if (route.ResponseType != null)
                    {
                        JObject schema = SchemaFor(route.ResponseType, schemas);
                        if (route.ResponseIsArray) schema = new JObject { ["type"] = "array", ["items"] = schema };
                        okResponse["content"] = new JObject { ["application/json"] = new JObject { ["schema"] = schema } };
                    }
                    responses[route.SuccessStatus.ToString()] = okResponse;
                    // "default" covers every other status and always points at the ApiErrorDto
                    // schema, which is registered here even for routes with no body.
                    responses["default"] = new JObject
                    {
                        ["description"] = "Error",
                        ["content"] = new JObject { ["application/json"] = new JObject { ["schema"] = SchemaFor(typeof(ApiErrorDto), schemas) } },
                    };
                    op["responses"] = responses;

                    if (route.Role > ApiRole.None)
                    {
                        // Two alternatives are listed. The empty requirement object lets the
                        // operation be called with no credentials at all, which is how OpenAPI
                        // marks authentication as optional. The other asks for the bearer scheme
                        // defined under components.
                        op["security"] = new JArray(new object[] { new JObject(), new JObject { ["bearer"] = new JArray() } });
                    }

                    // OpenAPI keys operations by lower-case method name, so "GET" becomes "get"; a
                    // second route with the same path and method would overwrite this entry.
                    pathItem[route.Method.ToLowerInvariant()] = op;
                }
                paths[item.Key] = pathItem;
            }

            // Sorting by name keeps the schema section in a stable order, no matter which route
            // reached a DTO first.
            JObject components = new JObject
            {
                ["schemas"] = new JObject(schemas.OrderBy((k) => k.Key).Select((k) => new JProperty(k.Key, k.Value))),
                ["securitySchemes"] = new JObject
                {
                    ["bearer"] = new JObject
                    {
                        ["type"] = "http",
                        ["scheme"] = "bearer",
                        ["description"] = "A session token from POST /auth/login, a web user's API key, or the FPV_API_TOKEN environment variable. Not needed on the FPVTrackside machine itself while it is trusted.",
                    },
                },
            };

            // Tags are listed once each, in the order the routes first use them.
            JObject doc = new JObject
            {
                ["openapi"] = "3.0.3",
                ["info"] = new JObject
                {
                    ["title"] = "FPVTrackside API",
                    ["version"] = "1.0",
                    ["description"] =
                        "Read and run the event open in FPVTrackside: pilots, rounds, races, laps, " +
                        "timing crossings, results and race control.\n\n" +
                        "Times are ISO 8601 in the FPVTrackside machine's local time with its UTC offset. " +
                        "IDs are GUIDs. Pilots may be referred to by ID or exact name, channels by ID, " +
                        "label (\"R1\") or frequency (\"5658\").\n\n" +
                        "Reads are open to anyone who can reach the web server, except settings and OBS setup. " +
                        "Changes need a role: **Seeder** (run stages), **Operator** (run the event) or " +
                        "**Admin** (everything, including web users). Sign in with POST /auth/login and send " +
                        "`Authorization: Bearer <token>`, or send a web user's API key the same way. The FPVTrackside machine " +
                        "itself acts as Admin unless that is switched off; pages from other websites open in its " +
                        "browser don't count. The FPV_API_TOKEN environment variable still works as an Admin key.",
                },
                ["servers"] = new JArray(new JObject { ["url"] = baseUrl }),
                ["tags"] = new JArray(routes.Select((r) => r.Tag).Distinct().Select((t) => new JObject { ["name"] = t })),
                ["paths"] = paths,
                ["components"] = components,
            };

            return doc.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Builds a camel-cased ID from the method and the route segments. A {name} segment becomes
        /// "By" plus the capitalised name; other segments have hyphens turned into word breaks and
        /// each word capitalised. Example: GET with segments races, {raceId}, laps gives "get" +
        /// "Races" + "ByRaceId" + "Laps" = "getRacesByRaceIdLaps". A route with no segments gets
        /// "Info", as in "getInfo".
        /// </summary>
        private static string OperationId(ApiRoute route)
        {
            string id = string.Join("", route.Segments.Select((s) =>
                s.StartsWith("{") ? "By" + Cap(s.Trim(new char[] { '{', '}' })) : Cap(s.Replace("-", " ")).Replace(" ", "")));
            return route.Method.ToLowerInvariant() + (id.Length > 0 ? id : "Info");
        }

        private static string Cap(string s)
        {
            // Splitting on single spaces and dropping empty words collapses repeated spaces. Only
            // each word's first letter changes, so "race control" becomes "Race Control" and
            // "raceId" becomes "RaceId".
            return string.Join(" ", s.Split(' ').Where((w) => w.Length > 0).Select((w) => char.ToUpperInvariant(w[0]) + w.Substring(1)));
        }

        /// <summary>
        /// A name without a case here is described by the name itself.
        /// </summary>
        private static string ParamDescription(string p)
        {
            switch (p)
            {
                case "pilotId": return "Pilot ID, or the pilot's exact name.";
                case "raceId": return "Race ID.";
                case "roundId": return "Round ID.";
                case "detectionId": return "Detection (crossing) ID.";
                case "stageId": return "Stage ID.";
                case "stageRaceId": return "The race's ID within the stage, e.g. W1-2 or A:L2-1 (URL-encode it).";
                case "userId": return "User ID, or the user's name.";
                case "keyId": return "Key ID (from GET /users).";
                default: return p;
            }
        }

        /// <summary>
        /// As with path parameters, a query name without a case here is described by the name
        /// alone.
        /// </summary>
        private static string QueryDescription(string q)
        {
            switch (q)
            {
                case "state": return "pending, running or finished.";
                case "round": return "Round ID.";
                case "pilot": return "Pilot ID or exact name.";
                default: return q;
            }
        }

        /// <summary>
        /// Schema for a DTO type, adding it (and any nested DTOs) to schemas.
        /// </summary>
        public static JObject SchemaFor(Type type, Dictionary<string, JObject> schemas)
        {
            // Primitives are returned inline and never registered, so only DTO types end up in the
            // schemas map.
            JObject primitive = Primitive(type);
            if (primitive != null) return primitive;

            string name = type.Name;
            // A name already present is not rebuilt, so each DTO's properties are reflected once
            // per document and later uses only get the $ref below.
            if (!schemas.ContainsKey(name))
            {
                JObject schema = new JObject { ["type"] = "object" };
                schemas[name] = schema; // added before properties, so self-references terminate

                // Only Text is read from a class-level Doc; its Example, Values and Required are
                // ignored there.
                DocAttribute typeDoc = type.GetCustomAttribute<DocAttribute>();
                if (typeDoc != null) schema["description"] = typeDoc.Text;

                JObject properties = new JObject();
                JArray required = new JArray();
                // Declared orders the properties so that a derived DTO lists its own properties
                // before inherited ones.
                foreach (PropertyInfo p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(Declared))
                {
                    // Lower-cases only the first letter to match the camelCase naming in ApiJson,
                    // as in "PbLaps" becoming "pbLaps".
                    string jsonName = char.ToLowerInvariant(p.Name[0]) + p.Name.Substring(1);
                    // PropertySchema returns a fresh object, either inline or a new $ref, so
                    // adding a description and other fields below never alters the registered
                    // schema.
                    JObject prop = PropertySchema(p.PropertyType, schemas);
                    DocAttribute doc = p.GetCustomAttribute<DocAttribute>();
                    // Properties without a Doc attribute get only their type schema and can never
                    // be listed as required.
                    if (doc != null)
                    {
                        // OpenAPI 3.0 siblings are ignored next to a $ref, so wrap it in allOf first.
                        if (prop["$ref"] != null) prop = new JObject { ["allOf"] = new JArray(prop) };
                        prop["description"] = doc.Text;
                        // Example stays a string even on numeric properties, such as "5658" on an
                        // integer frequency.
                        if (doc.Example != null) prop["example"] = doc.Example;
                        if (doc.Values != null) prop["enum"] = new JArray(doc.Values);
                        if (doc.Required) required.Add(jsonName);
                    }
                    properties[jsonName] = prop;
                }
                schema["properties"] = properties;
                if (required.Count > 0) schema["required"] = required;
            }

            // Every non-primitive type, whether already registered or new, is answered by a
            // reference into components.schemas rather than by its full schema.
            return new JObject { ["$ref"] = "#/components/schemas/" + name };
        }

        // properties of the most derived classes first, in metadata order within each class
        private static int Declared(PropertyInfo p)
        {
            // Counts the base classes between the declaring type and object. If D derives from B,
            // which derives from object, a property declared on D has depth 1 and one declared on
            // B has depth 0.
            int depth = 0;
            for (Type t = p.DeclaringType.BaseType; t != null && t != typeof(object); t = t.BaseType) depth++;
            // Tokens are reduced below 100000, so D's properties sort at -100000 plus their token
            // part and B's at 0 plus theirs. Ascending order then puts D's properties first and
            // keeps metadata order inside each class.
            return -depth * 100000 + p.MetadataToken % 100000;
        }

        private static JObject PropertySchema(Type t, Dictionary<string, JObject> schemas)
        {
            // Nullable<T> unwraps to T's schema with nullable: true. So int? gives {type: integer,
            // format: int32, nullable: true}, and DateTime? gives a nullable date-time string.
            Type nullable = Nullable.GetUnderlyingType(t);
            if (nullable != null)
            {
                JObject s = PropertySchema(nullable, schemas);
                s["nullable"] = true;
                return s;
            }
            // An array becomes an array of its element type, and any generic enumerable other than
            // string an array of its first type argument. A dictionary would therefore be shown as
            // an array of its key type.
            if (t.IsArray || t != typeof(string) && t.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(t))
            {
                // List<ChannelDto> becomes {type: array, items: {$ref:
                // #/components/schemas/ChannelDto}}, registering ChannelDto on the way; a list of
                // lists recurses to an array of arrays.
                return new JObject { ["type"] = "array", ["items"] = PropertySchema(t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0], schemas) };
            }
            // Anything else, primitive or DTO, goes through SchemaFor.
            return SchemaFor(t, schemas);
        }

        /// <summary>
        /// Each call builds a new object, so callers may add fields to it. A null result sends the
        /// type down the DTO path in SchemaFor. float and double share the plain number type with
        /// no format.
        /// </summary>
        private static JObject Primitive(Type t)
        {
            if (t == typeof(string)) return new JObject { ["type"] = "string" };
            if (t == typeof(bool)) return new JObject { ["type"] = "boolean" };
            if (t == typeof(int)) return new JObject { ["type"] = "integer", ["format"] = "int32" };
            if (t == typeof(long)) return new JObject { ["type"] = "integer", ["format"] = "int64" };
            if (t == typeof(double) || t == typeof(float)) return new JObject { ["type"] = "number" };
            if (t == typeof(Guid)) return new JObject { ["type"] = "string", ["format"] = "uuid" };
            if (t == typeof(DateTime)) return new JObject { ["type"] = "string", ["format"] = "date-time" };
            return null;
        }

        /// <summary>
        /// Reads a console file out of the assembly's embedded resources.
        /// </summary>
        public static byte[] ConsoleFile(string name, out string contentType)
        {
            contentType = null;
            // A name with a slash or backslash is refused, so lookups stay among resources whose
            // names start with the console prefix. Null or empty names are refused too, with
            // contentType left null.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new char[] { '/', '\\' }) >= 0) return null;
            // The prefix and the file name are joined with a dot, so "index.html" is looked up as
            // Melraren.Api.Console.index.html.
            using (System.IO.Stream s = typeof(ApiDocs).Assembly.GetManifestResourceStream("Melraren.Api.Console." + name))
            {
                // When no resource matches, the stream is null, and null is returned with
                // contentType still null.
                if (s == null) return null;
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    s.CopyTo(ms);
                    // The extension is matched case-insensitively, so "APP.JS" is served as
                    // JavaScript. Any other extension, or none, is sent as octet-stream.
                    switch (System.IO.Path.GetExtension(name).ToLowerInvariant())
                    {
                        case ".html": contentType = "text/html; charset=utf-8"; break;
                        case ".css": contentType = "text/css; charset=utf-8"; break;
                        case ".js": contentType = "application/javascript; charset=utf-8"; break;
                        default: contentType = "application/octet-stream"; break;
                    }
                    return ms.ToArray();
                }
            }
        }
    }
}
