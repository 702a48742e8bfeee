/*
 * Exposes the running race software as a JSON HTTP API. TryHandle takes a request whose path is
 * already split into segments and checks that it starts with Prefix. It serves the browser docs,
 * console files and a generated OpenAPI document directly, and passes everything else to the
 * shared router. A matched handler runs on the listener thread or through the invokeOnUIThread
 * delegate via OnUIThread, and any Task<object> it returns is waited on under a timeout. The
 * constructor calls Register, which fills the router through Get and Write, and the private
 * helpers supply the tab, scene, replay, sound, OBS, export and command actions those routes use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using RaceLib;
using Tools;

namespace Melraren.Api
{
    /// <summary>
    /// A REST facade over the running race software.
    ///
    /// Everything that answers a request runs on FPVTrackside's UI thread, except the
    /// operations marked OffUIThread.
    /// </summary>
    public partial class RestApi : IDisposable
    {
        /// <summary>
        /// The one route table for this instance: filled while registering, then used by TryHandle
        /// to match requests, to list allowed methods for a 405, and to build the OpenAPI document.
        /// </summary>
        private readonly ApiRouter router = new ApiRouter();

        public ApiRouter Router => router;

        /// <summary>
        /// Only eventManager, raceControl and invokeOnUIThread are always passed; the other three
        /// default to null, and a null invokeOnUIThread makes OnUIThread and LeaveEvent run their
        /// work directly on the calling thread.
        /// </summary>
        public RestApi(RaceLib.EventManager eventManager, IRaceControl raceControl,
                       Action<Action> invokeOnUIThread,
                       Func<string> eventDirectory = null, IAppControl appControl = null,
                       Sound.SoundManager soundManager = null)
        {
            this.eventManager = eventManager;
            this.raceControl = raceControl;
            this.app = appControl;
            this.soundManager = soundManager;
            this.invokeOnUIThread = invokeOnUIThread;
            // A null eventDirectory is replaced by a function that returns null, so the stage
            // service always gets a callable delegate; it shares the same UI-thread invoker as the
            // API.
            this.stages = new Seeder.StageService(eventManager, eventDirectory ?? (() => null),
                invokeOnUIThread);
            // Runs after every field above is assigned, so routes can be registered against a
            // fully built instance.
            Register();
        }

        /// <summary>
        /// Read through eventManager on every use rather than stored, so it always reflects the
        /// race manager eventManager holds at call time.
        /// </summary>
        private RaceLib.RaceManager RaceManager => eventManager.RaceManager;

        public void Dispose()
        {
            // The stage service is the only thing this instance disposes.
            stages?.Dispose();
        }

        private void ShowTab(string tab)
        {
            // Both the tab names and the requested name go through Slug before comparing, and the
            // first match wins.
            AppTabInfo info = App.Tabs.FirstOrDefault(t => Slug(t.Name) == Slug(tab));

            // The checks run in order: unknown tab is 404, then a hidden tab or a disabled tab is
            // 409, so a hidden tab never reports as disabled.
            if (info == null)
                throw ApiException.NotFound("tab '" + tab + "'");

            if (!info.Visible)
                throw ApiException.Conflict("the " + info.Name + " tab isn't available here");

            if (!info.Enabled)
                throw ApiException.Conflict("the " + info.Name + " tab is disabled right now"
                    + (Slug(info.Name) == "replay" ? " (no recording of the selected race)" : ""));

            // Passes the tab's own name, not the caller's spelling, so App always gets a name from
            // its own list.
            App.ShowTab(info.Name);
        }

        private void ShowScene(string scene)
        {
            string want = Slug(scene);

            // "auto" and "live" are two names for the same action; neither is looked up in
            // App.Scenes.
            if (want == "auto" || want == "live")
            {
                App.ShowLive();
                return;
            }

            if (want == "commentators")
            {
                App.ShowCommentators();
                return;
            }

            // Any other name must match, after Slug, one of App.Scenes, and that scene's own name
            // is what gets shown.
            string name = App.Scenes.FirstOrDefault(s => Slug(s) == want);

            if (name == null)
                throw ApiException.NotFound("scene '" + scene + "'");

            App.ShowScene(name);
        }

        private void ShowReplay(Guid raceId)
        {
            Race race = RaceManager.GetRaceByRaceId(raceId);

            if (race == null)
                throw ApiException.NotFound("race");

            // Order matters: an unknown race is 404 before anything else, and a running race
            // blocks replay even when a recording exists.
            if (RaceManager.RaceRunning)
                throw ApiException.Conflict("a race is running");

            // Both conditions are needed: an unfinished race is refused even if App reports a
            // replay for it.
            if (!race.Ended || !App.HasReplay(race))
                throw ApiException.Conflict("there is no recording of that race");

            App.ShowReplay(race);
        }

        private void ToggleCrashedOut(int channelGroup)
        {
            // channelGroup is zero-based while the message is one-based, so a request for group 0
            // with no channels reports "channel group 1".
            if (!eventManager.GetChannelGroup(channelGroup).Any())
                throw ApiException.NotFound("channel group " + (channelGroup + 1));

            App.ToggleCrashedOut(channelGroup);
        }

        private void StartStopNext()
        {
            // Switches to the Live tab first so the start/stop/next action happens with the live
            // view showing.
            if (Slug(App.CurrentTab) != "live")
                App.ShowLive();

            App.StartStopNext();
        }

        private void StartRaceFromCommand(bool videoCheck)
        {
            // The video-check path goes through App and cannot report refusal; only the direct
            // path checks raceControl's boolean answer.
            if (videoCheck)
            {
                App.StartRaceWithVideoCheck();
                return;
            }

            if (!raceControl.StartRace())
                throw ApiException.Conflict("FPVTrackside refused to start the race");
        }

        private void PlaySound(string sound, string text = null)
        {
            Sound.SoundManager sounds = Sounds;
            Race race = RaceManager.CurrentRace;
            string name = Slug(sound);

            // Every request first stops whatever is playing, so "stop" needs no action of its own
            // beyond returning.
            sounds.StopSound();

            switch (name)
            {
                case "stop":
                    return;

                case "announcerace":
                    sounds.AnnounceRace(race, true);
                    return;

                case "announceresults":
                    sounds.AnnounceResults(race);
                    return;

                case "hurryup":
                    sounds.HurryUpEveryone();
                    return;

                case "timeremaining":
                    sounds.TimeRemaining(race, RaceManager.RemainingTime);
                    return;

                case "raceover":
                    sounds.RaceOver();
                    return;

                case "untilracestart":
                    {
                        // Only works while App reports a next start time; for a start 90 seconds
                        // ahead the announced span is about 90 seconds, measured against local
                        // DateTime.Now.
                        DateTime? start = App.NextRaceStartTime;
                        if (!start.HasValue)
                            throw ApiException.Conflict("there is no auto runner");

                        sounds.PlayTimeUntilNextRace(start.Value - DateTime.Now);
                        return;
                    }

                case "flag":
                    // Records the flag on the event before playing its sound, so the flag is
                    // stored even when sound output is muted.
                    eventManager.AddFlag();
                    sounds.PlaySound(Sound.SoundKey.Flag);
                    return;

                case "say":
                    // "say" is the only name that uses text; it is rejected as 400 when text is
                    // null, empty or whitespace.
                    if (string.IsNullOrWhiteSpace(text))
                        throw ApiException.BadRequest("'text' is required for say");

                    sounds.SponsorRead(text, TimeSpan.FromSeconds(60));
                    return;

                default:
                    // Any other name is matched against the SoundKey enum names after Slug,
                    // skipping the enum's default value; this is how the custom1 to custom5
                    // commands resolve, and no match gives 404.
                    foreach (Sound.SoundKey key in Enum.GetValues(typeof(Sound.SoundKey)))
                    {
                        if (key != default(Sound.SoundKey) && Slug(key.ToString()) == name)
                        {
                            sounds.PlaySound(key);
                            return;
                        }
                    }
                    throw ApiException.NotFound("sound '" + sound + "'");
            }
        }

        /// <summary>
        /// A point-in-time snapshot; the trigger names are copied into a new list.
        /// </summary>
        private AppObsState ObsState()
        {
            return new AppObsState
            {
                Enabled = App.ObsEnabled,
                Connected = App.ObsConnected,
                Active = App.ObsActive,
                Triggers = App.ObsTriggers.ToList(),
            };
        }

        private void RequireObs()
        {
            if (!App.ObsAvailable)
                throw ApiException.Conflict("OBS remote control is switched off (OBS Remote Control Settings, or PUT /obs/config)");
        }

        private void ObsTrigger(string trigger)
        {
            // The trigger name is matched case-insensitively before OBS availability is checked,
            // so an unknown name is 404 even while OBS control is off.
            string name = App.ObsTriggers.FirstOrDefault(t => string.Equals(t, trigger, StringComparison.OrdinalIgnoreCase));

            if (name == null)
                throw ApiException.NotFound("OBS trigger '" + trigger + "'");

            RequireObs();

            // Availability and pause are separate states: OBS may be available yet paused, which
            // is 409 with a hint to resume.
            if (!App.ObsActive)
                throw ApiException.Conflict("OBS remote control is paused; PATCH /obs {\"active\": true} first");

            // Uses the name as stored in App.ObsTriggers, not the caller's casing.
            App.ObsTrigger(name);
        }

        private object ObsList(string list)
        {
            // A null list name becomes empty and so falls into the 404 below, as does any name
            // other than the four allowed ones.
            string name = (list ?? "").ToLowerInvariant();

            if (name != "scenes" && name != "sources" && name != "filters" && name != "hotkeys")
                throw ApiException.NotFound("OBS list '" + list + "' (use scenes, sources, filters or hotkeys)");

            RequireObs();

            // Returns a Task<object> rather than waiting here, so the UI thread only starts the
            // OBS query and TryHandle's Await does the waiting on the listener thread.
            Task<string[]> task = App.ObsList(name);
            Task timeout = Task.Delay(TimeSpan.FromSeconds(10));

            // The OBS query races a 10-second delay: if the delay wins, the continuation throws a
            // 502 ApiException, which Await unwraps and keeps; a faulted query surfaces through
            // task.Result and Await turns it into a 502 "upstream".
            return Task.WhenAny((Task)task, timeout).ContinueWith<object>(t =>
            {
                if (t.Result != task)
                    throw new ApiException(502, "obs_unavailable", "OBS didn't answer — check it is running with obs-websocket enabled, and the host, port and password");

                // A null array from OBS is reported as an empty list rather than null.
                return new ObsListDto { Items = (task.Result ?? new string[0]).ToList() };
            });
        }

        private AppSettingsGroup SettingsGroup(string name)
        {
            // Matched by Slug on both sides, first match wins; 404 points the caller to the group
            // list.
            AppSettingsGroup group = App.SettingsGroups.FirstOrDefault(x => Slug(x.Name) == Slug(name));

            if (group == null)
                throw ApiException.NotFound("settings group '" + name + "' (see GET /settings)");

            return group;
        }

        private List<AppCommand> Commands()
        {
            // Built on the first call and cached in commands, so later calls return the same list;
            // tabs, scenes and App commands present at that first call are the ones listed.
            if (commands != null)
                return commands;

            List<AppCommand> list = new List<AppCommand>();

            // The last argument is true for every Race-group command except flag, and false for
            // all the others.
            void Add(string id, string group, string name, Action action, bool race)
            {
                list.Add(new AppCommand(id, group, name, action, race));
            }

            Add("start", "Race", "Start the selected race (Start button)", () => StartRaceFromCommand(false), true);
            Add("start-with-video-check", "Race", "Start, through the video-check scene when that is on (Start button)", () => StartRaceFromCommand(true), true);
            Add("stop", "Race", "End the race or cancel the countdown (Stop button)", () => App.StopRace(), true);
            Add("emergency-stop", "Race", "Emergency stop", () => App.EmergencyStop(), true);
            Add("clear", "Race", "Clear the race (Clear button)", () => App.ClearRace(), true);
            Add("resume", "Race", "Resume the selected finished race (Resume button)", () => App.ResumeRace(), true);
            Add("reset", "Race", "Reset the selected race's laps and results (Reset button, without the confirmation)", () => App.ResetRace(), true);
            Add("start-stop-next", "Race", "Start / stop / next, as the shortcut does", StartStopNext, true);
            Add("next-race", "Race", "Select the next race", () => App.NextRace(), true);
            Add("next-unfinished-race", "Race", "Select the next race that hasn't been run (Next button)", () => App.NextUnfinishedRace(), true);
            Add("previous-race", "Race", "Select the previous race", () => App.PreviousRace(), true);
            Add("video-check", "Race", "Show the video-check scene and ask pilots to power up", () => App.VideoCheck(), true);
            Add("flag", "Race", "Record a flag and play the flag sound", () => PlaySound("flag", null), false);

            foreach (AppTabInfo tab in App.Tabs)
            {
                // Each closure captures its own copy of the tab name, and the command id is "tab-"
                // plus its Slug.
                string text = tab.Name;
                Add("tab-" + Slug(text), "Tabs", "Show the " + text + " tab", () => ShowTab(text), false);
            }

            foreach (string scene in SceneNames())
            {
                string s = scene;
                // Scene ids use the slug of the raw scene name, while the description shows it
                // through CamelCaseToHuman.
                Add("scene-" + Slug(s), "Scenes", "Show the Live tab on the " + Maths.CamelCaseToHuman(s) + " scene", () => ShowScene(s), false);
            }

            Add("show-pilot-list", "View", "Show the pilot list", () => App.SetView(new AppViewChange { PilotListVisible = true }), false);
            Add("hide-pilot-list", "View", "Hide the pilot list", () => App.SetView(new AppViewChange { PilotListVisible = false }), false);
            // The toggles read App.View when the command runs, not when the list is built, so each
            // call flips the current state.
            Add("toggle-pilot-list", "View", "Show or hide the pilot list", () => App.SetView(new AppViewChange { PilotListVisible = !App.View.PilotListVisible }), false);
            Add("toggle-worm", "View", "Show or hide the worm (Race scene)", () => App.SetView(new AppViewChange { WormVisible = !App.View.WormVisible }), false);
            // These two send a step of +1 or -1 instead of an absolute value.
            Add("show-more-channels", "View", "Show more channel tiles", () => App.SetView(new AppViewChange { ChannelVisibility = 1 }), false);
            Add("show-fewer-channels", "View", "Show fewer channel tiles", () => App.SetView(new AppViewChange { ChannelVisibility = -1 }), false);
            Add("show-laps", "View", "Show laps under the channel tiles", () => App.SetView(new AppViewChange { LapsVisible = true }), false);
            Add("hide-laps", "View", "Hide laps under the channel tiles", () => App.SetView(new AppViewChange { LapsVisible = false }), false);
            Add("reorder-channels", "View", "Re-order the channel tiles now", () => App.SetView(new AppViewChange { ReorderChannels = true }), false);
            Add("toggle-subtitles", "View", "Switch subtitles on or off", () => App.SetView(new AppViewChange { SubtitlesEnabled = !App.View.SubtitlesEnabled }), false);

            // Eight fixed commands, ids toggle-channel-group-1 to toggle-channel-group-8, mapping
            // to zero-based groups 0 to 7.
            for (int i = 0; i < 8; i++)
            {
                // The copy is required: a for-loop variable is shared across iterations, so
                // without it every closure would see i after the loop, which is 8.
                int group = i;
                Add("toggle-channel-group-" + (group + 1), "View", "Toggle channel group " + (group + 1) + "'s tile (crashed out)", () => ToggleCrashedOut(group), false);
            }

            Add("toggle-auto-runner", "Auto runner", "Pause or resume the auto runner", () => App.SetView(new AppViewChange { AutoRunnerPaused = !App.View.AutoRunnerPaused }), false);
            // Adds a signed number of seconds: +10 here and -10 in the next command.
            Add("auto-runner-plus-10s", "Auto runner", "Add 10 seconds to the auto-runner timer", () => App.SetView(new AppViewChange { AutoRunnerAddSeconds = 10 }), false);
            Add("auto-runner-minus-10s", "Auto runner", "Take 10 seconds off the auto-runner timer", () => App.SetView(new AppViewChange { AutoRunnerAddSeconds = -10 }), false);

            Add("announce-race", "Sound", "Announce the selected race", () => PlaySound("announcerace", null), false);
            Add("announce-results", "Sound", "Announce the race results", () => PlaySound("announceresults", null), false);
            Add("hurry-up", "Sound", "Hurry up everyone", () => PlaySound("hurryup", null), false);
            Add("until-race-start", "Sound", "Announce the time until the next race", () => PlaySound("untilracestart", null), false);
            Add("time-remaining", "Sound", "Announce the time remaining", () => PlaySound("timeremaining", null), false);
            Add("race-over", "Sound", "Race over", () => PlaySound("raceover", null), false);

            for (int m = 1; m <= 5; m++)
            {
                // "custom1" to "custom5" are not cases in PlaySound, so they resolve through its
                // SoundKey enum lookup.
                string custom = "custom" + m;
                Add("custom-sound-" + m, "Sound", "Play custom sound " + m, () => PlaySound(custom, null), false);
            }

            Add("stop-sound", "Sound", "Stop the sound playing now", () => Sounds.StopSound(), false);
            Add("mute-tts", "Sound", "Mute speech", () => App.SetView(new AppViewChange { MuteTts = true }), false);
            Add("unmute-tts", "Sound", "Unmute speech", () => App.SetView(new AppViewChange { MuteTts = false }), false);
            Add("mute-wav", "Sound", "Mute sound files", () => App.SetView(new AppViewChange { MuteWav = true }), false);
            Add("unmute-wav", "Sound", "Unmute sound files", () => App.SetView(new AppViewChange { MuteWav = false }), false);

            Add("obs-pause", "OBS", "Stop sending automatic OBS changes", () => App.ObsActive = false, false);
            Add("obs-resume", "OBS", "Resume automatic OBS changes", () => App.ObsActive = true, false);
            Add("obs-reconnect", "OBS", "Reconnect to OBS", () => App.ObsReconnect(), false);

            // Commands supplied by App come after all the built-in ones.
            list.AddRange(App.Commands);
            commands = list;
            return commands;
        }

        private void LeaveEvent(Action<IAppControl> action)
        {
            // App is captured now, so the delayed action uses the app control current at request
            // time.
            IAppControl window = App;

            // Refused during a race; this check happens at once, not when the action later runs.
            if (RaceManager.RaceRunning)
                throw ApiException.Conflict("a race is running");

            // The action is scheduled 500 ms later and this method returns immediately, so the API
            // call is answered before the event is left; it then goes through invokeOnUIThread
            // when one exists, or runs on the delay's thread pool thread.
            Task.Delay(500).ContinueWith(_ =>
            {
                if (invokeOnUIThread != null)
                {
                    invokeOnUIThread(() => action(window));
                    return;
                }

                action(window);
            });
        }

        private List<EventListItemDto> Events()
        {
            // ToList runs inside the using block, so the query finishes before the database is
            // disposed, and the database is disposed even if the query throws.
            using (IDatabase db = DatabaseFactory.Open(Guid.Empty))
            {
                // Only enabled events, newest start first; Open is true for the one whose ID
                // matches the event currently loaded in eventManager.
                return db.GetSimpleEvents()
                    .Where(e => e.Enabled)
                    .OrderByDescending(e => e.Start)
                    .Select(e => new EventListItemDto
                    {
                        Id = e.ID,
                        Name = e.Name,
                        Start = e.Start,
                        Open = e.ID == eventManager.EventId,
                    })
                    .ToList();
            }
        }

        private object Export(ApiRequest r)
        {
            // Defaults to 2 when the query has no decimals value; "decimals=7", "-1" or "abc" all
            // give 400.
            int decimals = 2;
            string text = r.Query["decimals"];

            if (!string.IsNullOrEmpty(text))
            {
                if (!int.TryParse(text, out decimals) || decimals < 0 || decimals > 6)
                    throw ApiException.BadRequest("'decimals' must be 0 to 6");
            }

            string[][] rows;
            // The table name is lower-cased before matching, and a missing table parameter becomes
            // empty and falls to the 404.
            switch ((r.Param("table") ?? "").ToLowerInvariant())
            {
                case "pbs":
                    rows = eventManager.LapRecordManager.ExportPBs(decimals);
                    break;

                case "raw-laps":
                    rows = RaceManager.GetRawLaps(decimals);
                    break;

                case "race-results":
                    rows = RaceManager.GetRaceResultsText(default(Units), decimals);
                    break;

                default:
                    throw ApiException.NotFound("export '" + r.Param("table") + "' (use pbs, raw-laps or race-results)");
            }

            // A null table from the exporter is treated as empty, giving no columns and no rows.
            rows = rows ?? new string[0][];

            // The first row is the header: rows [[Pilot, Lap], [A, 1.23]] become Columns [Pilot,
            // Lap] and Rows [[A, 1.23]].
            return new ExportTableDto
            {
                Columns = rows.FirstOrDefault()?.ToList() ?? new List<string>(),
                Rows = rows.Skip(1).Select(row => row.ToList()).ToList(),
            };
        }

        /// <summary>
        /// Answers any request to be under Prefix. Returns false when it isn't one of ours.
        ///
        /// The body is read for us: HttpListenerContext.Request.InputStream has to be read
        /// before the response is sent.
        /// </summary>
        public bool TryHandle(HttpListenerContext context, string[] path, string body, out byte[] response)
        {
            ApiRoute route;
            object result;

            response = null;

            // The prefix is compared segment by segment and case-insensitively; with a two-segment
            // prefix, a path of three segments leaves one segment in rest.
            string[] prefix = Prefix.Split('/');

            if (path.Length < prefix.Length
                || !path.Take(prefix.Length).SequenceEqual(prefix, StringComparer.OrdinalIgnoreCase))
                return false;

            string[] rest = path.Skip(prefix.Length).ToArray();
            HttpListenerResponse resp = context.Response;

            // "docs" and "console" serve index.html, and "console/<name>" serves that file; these
            // answers skip the router and authentication entirely.
            if ((rest.Length == 1 && (rest[0].Equals("docs", StringComparison.OrdinalIgnoreCase)
                    || rest[0].Equals("console", StringComparison.OrdinalIgnoreCase)))
                || (rest.Length == 2 && rest[0].Equals("console", StringComparison.OrdinalIgnoreCase)))
            {
                // The documentation in a browser, and the console for using it.
                byte[] file = ApiDocs.ConsoleFile(
                    rest.Length == 1 ? "index.html" : rest[1], out string type);

                // An unknown console file is a 404 with an empty body, not the JSON error used for
                // routed calls.
                if (file == null)
                {
                    resp.StatusCode = 404;
                    response = Array.Empty<byte>();
                    return true;
                }

                resp.ContentType = type;
                // Docs files use no-cache, while routed answers below use no-store.
                resp.AddHeader("Cache-Control", "no-cache");
                response = file;
                return true;
            }

            if (rest.Length == 1 && rest[0].Equals("openapi.json", StringComparison.OrdinalIgnoreCase))
            {
                resp.ContentType = "application/json";
                // Generated on each request from the registered routes and the address the caller
                // used.
                response = Encoding.UTF8.GetBytes(ApiDocs.OpenApi(router.Routes, BaseUrl(context)));
                return true;
            }

            ApiRequest req = new ApiRequest
            {
                Context = context,
                Method = context.Request.HttpMethod,
                Query = context.Request.QueryString,
                Body = body,
            };

            try
            {
                // Unmatched paths and methods are thrown as ApiExceptions so the catch below turns
                // them into JSON errors like any handler failure.
                ApiRouter.MatchResult m = router.Match(req.Method, rest, out route, out var p);

                switch (m)
                {
                    case ApiRouter.MatchResult.NotFound:
                        throw new ApiException(404, "not_found", "no such endpoint: " + req.Method + " /" + string.Join("/", path) + " — see /api/v1/docs");

                    case ApiRouter.MatchResult.MethodNotAllowed:
                        // A 405 also carries an Allow header with the same method list the message
                        // gives.
                        resp.AddHeader("Allow", string.Join(", ", router.AllowedMethods(rest)));
                        throw new ApiException(405, "method_not_allowed", req.Method + " is not supported here; use " + string.Join(", ", router.AllowedMethods(rest)));
                }

                req.Params = p;
                // SuccessStatus is the default. A handler may overwrite req.Status, e.g. for a
                // create, and the response is sent with whatever it holds.
                req.Status = route.SuccessStatus;

                // Only routes with a role above zero call Require; the rest still Identify the
                // caller so handlers can see who called.
                req.Caller = (int) route.Role > 0
                    ? ApiAuth.Require(context, route.Role)
                    : ApiAuth.Identify(context);

                // OffUIThread handlers run on the listener thread; all others are marshalled to
                // the UI thread and their result is waited for.
                result = route.OffUIThread
                    ? route.Handler(req)
                    : OnUIThread(() => route.Handler(req));

                // A handler that returns a Task<object>, such as the OBS list, is waited for here
                // after leaving the UI thread.
                if (result is Task<object> task)
                    result = Await(task);

                // Set only after the handler succeeds, so a handler's change to req.Status applies
                // to success answers alone.
                resp.StatusCode = req.Status;
            }
            catch (ApiException ex)
            {
                // The exception decides both the HTTP status and the machine-readable code in the
                // body.
                resp.StatusCode = ex.Status;
                result = new ApiErrorDto { Ok = false, Code = ex.Code, Error = ex.Message };
            }
            catch (Exception ex)
            {
                // Never let an exception out of the listener.
                Logger.HTTP.LogException(this, ex);
                // Any other exception is logged and answered as 500 with its message, so nothing
                // escapes to the listener.
                resp.StatusCode = 500;
                result = new ApiErrorDto { Ok = false, Code = "internal", Error = ex.Message };
            }

            // Every routed answer, success or error, is JSON with no-store.
            resp.ContentType = "application/json; charset=utf-8";
            resp.AddHeader("Cache-Control", "no-store");
            response = Encoding.UTF8.GetBytes(ApiJson.Serialize(result));
            return true;
        }

        /// <summary>
        /// Runs f on FPVTrackside's UI thread and returns its result.
        ///
        /// When there is no UI thread, f is called directly.
        /// </summary>
        private T OnUIThread<T>(Func<T> f)
        {
            // Without an invoker the function runs on the calling thread, with no timeout.
            if (invokeOnUIThread == null)
                return f();

            // RunContinuationsAsynchronously keeps anything waiting on the task from running
            // inline on the UI thread when the result is set.
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

            // f's exceptions are caught on the UI thread and stored in the task, so they reach the
            // waiting listener thread instead of escaping on the UI thread.
            invokeOnUIThread(() =>
            {
                try
                {
                    tcs.SetResult(f());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            try
            {
                // On timeout the caller gets 503, but the queued work is not cancelled and may
                // still run on the UI thread afterwards.
                if (!tcs.Task.Wait(UIThreadTimeout))
                    throw new ApiException(503, "busy", "FPVTrackside did not respond in time; try again");

                return tcs.Task.Result;
            }
            catch (AggregateException ex)
            {
                Exception inner = ex.Flatten().InnerExceptions.FirstOrDefault() ?? ex;
                // An ApiException is rethrown as is so its status survives; anything else becomes
                // a plain Exception with the same message, which TryHandle answers as 500.
                throw inner is ApiException ? inner : new Exception(inner.Message, inner);
            }
        }

        private static object Await(Task<object> task)
        {
            try
            {
                // Uses the same timeout as OnUIThread and answers 503 when it passes.
                if (!task.Wait(UIThreadTimeout))
                    throw new ApiException(503, "busy", "no answer in time; try again");

                return task.Result;
            }
            catch (AggregateException ex)
            {
                Exception inner = ex.Flatten().InnerExceptions.FirstOrDefault() ?? ex;
                // Here a non-API failure becomes 502 "upstream" rather than 500, while an
                // ApiException, such as the OBS timeout, keeps its own status.
                throw inner is ApiException ? inner : new ApiException(502, "upstream", inner.Message);
            }
        }

        /// <summary>The address this server is being reached at, for building self-links.</summary>
        private static string BaseUrl(HttpListenerContext context)
        {
            Uri url = context.Request.Url;
            // Scheme and authority only (host and any port), with no path or query.
            return url.Scheme + "://" + url.Authority;
        }

        private ApiRoute Get(string template, string tag, string summary, Type response,
                             Func<ApiRequest, object> handler, string description = null,
                             bool array = false, params string[] query)
        {
            // Sets neither Writes nor a Role, unlike Write, and returns the route router.Add gives
            // back.
            return router.Add(new ApiRoute
            {
                Method = "GET",
                Template = template,
                Tag = tag,
                Summary = summary,
                Description = description,
                ResponseType = response,
                ResponseIsArray = array,
                QueryParams = query,
                Handler = handler,
            });
        }

        /// <summary>
        /// POST, PATCH, PUT or DELETE, answering the resource that exists after the change.
        /// Unless a role is given, the tag's default role is required.
        /// </summary>
        private ApiRoute Write(string method, string template, string tag, string summary,
                               Type request, Type response, Func<ApiRequest, object> handler,
                               string description = null, int status = 200, bool requestArray = false,
                               bool responseArray = false, ApiRole? role = null)
        {
            // An omitted role falls back to DefaultRole(tag), the status default of 200 becomes
            // SuccessStatus, and Writes is always set.
            return router.Add(new ApiRoute
            {
                Method = method,
                Template = template,
                Tag = tag,
                Summary = summary,
                Description = description,
                RequestType = request,
                RequestIsArray = requestArray,
                ResponseType = response,
                ResponseIsArray = responseArray,
                SuccessStatus = status,
                Writes = true,
                Role = role ?? DefaultRole(tag),
                Handler = handler,
            });
        }

        /// <summary>
        /// The role a whole area needs when a call doesn't say: stages need a seeder,
        /// settings and access an admin, everything else an operator.
        /// </summary>
        public static ApiRole DefaultRole(string tag) => tag switch
        {
            "Stages" => ApiRole.Seeder,
            "Settings" or "Access" => ApiRole.Admin,
            _ => ApiRole.Operator,
        };
    }
}
