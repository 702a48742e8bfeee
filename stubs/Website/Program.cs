// Stand-in for the race website, as a small HTTP server on loopback that answers the sync
// requests from its own data directory:
//   users.json    [{ "Name", "Password", "ClubID" }]      who may sign in, and their club
//   clubs.json    [{ "ID", "Name" }]
//   releases.json [{ "Version", "FileVersions", "Installers": { "Windows" }, "Disabled" }]
//   records/<Type>.json  the records of each type: uploaded events, pilots and files, and the
//                 supporters (WebPatreon) and sponsors (WebSponsor) it serves
//   files/...     served as they are (sponsor images, supporter thumbnails)
//   bugreports/   the bug reports sent to it
// Requests are JSON posted to /api; each names its command in CommandType.
//
//   Website [--data <directory>] [--listen <http://localhost:8090/>]
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Website
{
    public class Program
    {
        private readonly string data;
        private readonly Dictionary<string, JObject> sessions = new Dictionary<string, JObject>();
        private readonly object sync = new object();

        public static void Main(string[] args)
        {
            string Option(string name, string fallback) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
            var listen = Option("--listen", "http://localhost:8090/");
            new Program(Option("--data", "website")).Run(listen.EndsWith("/") ? listen : listen + "/");
        }

        public Program(string dataDirectory)
        {
            data = Path.GetFullPath(dataDirectory);
            Directory.CreateDirectory(data);
        }

        public void Run(string listen)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(listen);
            listener.Start();
            Console.WriteLine("Website on " + listen + ", data in " + data);
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                byte[] reply;
                if (context.Request.HttpMethod == "POST" && path == "/api")
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    JObject answer;
                    try { lock (sync) answer = Answer(JObject.Parse(body)); }
                    catch (Exception e) { answer = Refuse(e.Message); }
                    context.Response.ContentType = "application/json";
                    reply = Encoding.UTF8.GetBytes(answer.ToString());
                }
                else
                {
                    string file = Path.GetFullPath(Path.Combine(data, "files", Uri.UnescapeDataString(path).TrimStart('/')));
                    if (!file.StartsWith(Path.Combine(data, "files")) || !File.Exists(file))
                    {
                        context.Response.StatusCode = 404;
                        reply = Array.Empty<byte>();
                    }
                    else reply = File.ReadAllBytes(file);
                }
                context.Response.OutputStream.Write(reply, 0, reply.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }

        private static JObject Refuse(string why) => new JObject { ["Success"] = false, ["Error"] = why };

        private static JObject Done(JObject fields = null)
        {
            var answer = new JObject { ["Success"] = true, ["Error"] = null };
            if (fields != null) answer.Merge(fields);
            return answer;
        }

        private JArray Read(string file) => File.Exists(Path.Combine(data, file)) ? JArray.Parse(File.ReadAllText(Path.Combine(data, file))) : new JArray();

        private void Write(string file, JArray items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(data, file)));
            File.WriteAllText(Path.Combine(data, file), items.ToString());
        }

        private JObject Answer(JObject request)
        {
            string command = (string)request["CommandType"] ?? "";
            if (command == "Auth") return SignIn((string)request["Auth"]);
            if (command == "BugReport")
            {
                Directory.CreateDirectory(Path.Combine(data, "bugreports"));
                File.WriteAllText(Path.Combine(data, "bugreports", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".json"), request.ToString());
                return Done();
            }
            if (command == "ReleasesDownload") return Done(new JObject { ["Objects"] = Read("releases.json") });
            if (command is "WebPatreonDownload" or "WebSponsorDownload")
                return Done(new JObject { ["Objects"] = Read(Path.Combine("records", command[..^"Download".Length] + ".json")) });

            // Everything else is for a signed-in club.
            if (!sessions.TryGetValue((string)request["SessionID"] ?? "", out var user)) return Refuse("sign in first");
            string club = (string)user["ClubID"];
            if (command == "EventsDownload")
                return Done(new JObject { ["Events"] = new JArray(Read(Path.Combine("records", "Event.json")).Where(e => (string)e["ClubID"] == club)) });
            if (command.EndsWith("Download"))
            {
                string type = command[..^"Download".Length], eventId = (string)request["EventID"];
                if (!Owns(club, eventId)) return Refuse("no event " + eventId + " of this club");
                var records = Read(Path.Combine("records", type + ".json")).Where(r => (string)r["EventID"] == eventId || (type == "Event" && (string)r["ID"] == eventId));
                return Done(new JObject { ["Objects"] = new JArray(records) });
            }
            if (command == "EventFileUpload")
            {
                string eventId = (string)request["EventID"];
                if (!Owns(club, eventId)) return Refuse("no event " + eventId + " of this club");
                Store("FileUpload", ((JArray)request["Files"]).Cast<JObject>(), r => r["EventID"] = eventId);
                return Done();
            }
            if (command.EndsWith("Upload"))
            {
                string type = command[..^"Upload".Length];
                var objects = ((JArray)request["Objects"]).Cast<JObject>().ToList();
                // An event belongs to the club that first sends it.
                if (type == "Event" && objects.Any(o => !Owns(club, (string)o["ID"], true))) return Refuse("that event belongs to another club");
                Store(type, objects, r => { if (type == "Event") r["ClubID"] ??= club; });
                return Done();
            }
            return Refuse("unknown command " + command);
        }

        private JObject SignIn(string auth)
        {
            int colon = (auth ?? "").IndexOf(':');
            string name = colon < 0 ? auth : auth[..colon], password = colon < 0 ? "" : auth[(colon + 1)..];
            var user = Read("users.json").Cast<JObject>().FirstOrDefault(u => (string)u["Name"] == name && (string)u["Password"] == password);
            if (user == null) return Refuse("wrong name or password");
            string session = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            sessions[session] = user;
            var club = Read("clubs.json").FirstOrDefault(c => (string)c["ID"] == (string)user["ClubID"]);
            return Done(new JObject { ["SessionID"] = session, ["ClubID"] = user["ClubID"], ["Club"] = club?["Name"] });
        }

        /// <summary>Whether the event is the club's; one the website does not have yet is, when it is being sent.</summary>
        private bool Owns(string club, string eventId, bool sending = false)
        {
            var ev = Read(Path.Combine("records", "Event.json")).FirstOrDefault(e => (string)e["ID"] == eventId);
            return ev == null ? sending : (string)ev["ClubID"] == club;
        }

        /// <summary>Adds the records, or replaces those with the same ID (and event).</summary>
        private void Store(string type, IEnumerable<JObject> objects, Action<JObject> stamp)
        {
            string file = Path.Combine("records", type + ".json");
            var records = Read(file);
            foreach (var o in objects)
            {
                stamp(o);
                var old = records.FirstOrDefault(r => (string)r["ID"] == (string)o["ID"] && (string)r["EventID"] == (string)o["EventID"]) as JObject;
                old?.Remove();
                records.Add(o);
            }
            Write(file, records);
        }
    }
}
