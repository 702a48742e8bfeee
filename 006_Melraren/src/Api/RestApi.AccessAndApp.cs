using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RaceLib;
using Sound;
using Timing;
using Melraren.Seeder;

namespace Melraren.Api
{
    /// <summary>
    /// The REST API. The partial files hold the resources; this one wires in access and the window.
    /// </summary>
    public partial class RestApi : IDisposable
    {
        public const int Version = 1;
        /// <summary>The path under the web server.</summary>
        public const string Prefix = "api/v1";

        /// <summary>The FPVTrackside window; null when there is none (the sandbox's fake).</summary>
        IAppControl app;
        /// <summary>The announcer; null when there is none (the sandbox's fake).</summary>
        SoundManager soundManager;
        /// <summary>The window's commands, built by <see cref="Commands"/>.</summary>
        List<AppCommand> commands;

        readonly EventManager eventManager;
        readonly IRaceControl raceControl;
        readonly Action<Action> invokeOnUIThread;
        /// <summary>The Seeder stages (<see cref="Stages"/>).</summary>
        StageService stages;

        // ------------------------------------------------------------------ routes

        /// <summary>Who the access endpoints are about: the web / MCP caller, not an API key.</summary>
        void RegisterAccess()
        {
            // With Role None the handler runs for callers who are not signed in, so Me must cope
            // with a caller whose User is null.
            Open("GET", "auth/me", tag: "Access", summary: "Who am I",
                 description: "Who this caller is, what they may change, and the roles there are. "
                     + "Open to everyone; a caller who isn't signed in gets role `none`.",
                 request: null, response: typeof(AccessMeDto), handler: Me);

            Open("POST", "auth/login", tag: "Access", summary: "Sign in", request: typeof(LoginRequest), response: typeof(LoginDto),
                 description: "Signs in as a web user and returns a session token to send as "
                     + "`Authorization: Bearer <token>`. Sessions last " + ApiUsers.SessionLength.TotalHours + " hours and "
                     + "end when FPVTrackside closes. After " + 5 + " wrong passwords from one address, "
                     + "sign-ins from it are refused (429) for a minute.",
                 handler: Login);
            // The token is taken from the request itself, so only that one session ends and the
            // user's other sessions and API keys stay valid.
            Open("POST", "auth/logout", tag: "Access", summary: "Sign out", request: null, response: typeof(OkDto),
                 description: "Ends the session whose token is sent. API keys are not affected.",
                 handler: r => { ApiUsers.SignOut(ApiAuth.PresentedToken(r.Context)); return new OkDto { Ok = true }; });

            // This route is added directly rather than through Open or Admin because it needs a
            // signed-in role below Admin.
            Add(new ApiRoute
            {
                Method = "POST", Template = "auth/password", Tag = "Access", Summary = "Change my password",
                Description = "For a signed-in user (session or API key). Ends every session of that user, the caller's included.",
                RequestType = typeof(PasswordChangeRequest), ResponseType = typeof(OkDto),
                Writes = true, Role = ApiRole.Seeder, OffUIThread = true, Handler = ChangeOwnPassword
            });

            // web users: Admin
            Admin("GET", "users", tag: "Access", summary: "List web users",
                  request: null, response: typeof(UserDto), responseArray: true,
                  handler: r => ApiUsers.List().Select(ToDto).ToList());
            Admin("POST", "users", tag: "Access", summary: "Add a web user",
                  request: typeof(UserCreateRequest), response: typeof(UserDto), status: 201,
                  description: "`role` is `seeder`, `operator` or `admin`. A user without a password can only use API keys.",
                  handler: r =>
                  {
                      var body = r.BodyAs<UserCreateRequest>();
                      var user = ApiUsers.Create(body.Name, ApiAuth.ParseRole(body.Role), body.Password);
                      LogAccess(r, $"added user {user.Name} ({ApiAuth.RoleName(user.Role)})");
                      r.Status = 201;
                      return ToDto(user);
                  });
            Admin("PATCH", "users/{userId}", tag: "Access", summary: "Change a web user",
                  request: typeof(UserPatchRequest), response: typeof(UserDto), status: 200,
                  description: "Only the fields sent change. A new password, a lower role or `disabled: true` signs the user out everywhere.",
                  handler: r =>
                  {
                      var body = r.BodyAs<UserPatchRequest>();
                      var user = ApiUsers.Update(r.Param("userId"), body.Name,
                                                 body.Role == null ? null : ApiAuth.ParseRole(body.Role),
                                                 body.Password, body.Disabled);
                      LogAccess(r, $"changed user {user.Name}");
                      return ToDto(user);
                  });
            Admin("DELETE", "users/{userId}", tag: "Access", summary: "Remove a web user", request: null, response: typeof(OkDto),
                  description: "Their sessions and API keys stop working straight away.",
                  handler: r =>
                  {
                      // The user is read before Delete so the log line can still name them; user
                      // may be null here, which is why the log uses user?.Name.
                      var user = ApiUsers.Get(r.Param("userId"));
                      ApiUsers.Delete(r.Param("userId"));
                      LogAccess(r, $"removed user {user?.Name}");
                      return new OkDto { Ok = true };
                  });

            Admin("POST", "users/{userId}/keys", tag: "Access", summary: "Make an API key for a user",
                  request: typeof(KeyCreateRequest), response: typeof(KeyCreatedDto), status: 201,
                  description: "For scripts and other systems (e.g. a timing dashboard). The key acts with the "
                      + "user's role and is shown only in this response.",
                  handler: r =>
                  {
                      string key = ApiUsers.AddKey(r.Param("userId"), r.BodyAs<KeyCreateRequest>().Label, out var info);
                      LogAccess(r, $"made API key '{info.Label}' for {r.Param("userId")}");
                      r.Status = 201;
                      return new KeyCreatedDto { Key = key, Info = ToDto(info) };
                  });
            Admin("DELETE", "users/{userId}/keys/{keyId}", tag: "Access", summary: "Remove an API key", request: null, response: typeof(OkDto),
                  handler: r =>
                  {
                      ApiUsers.DeleteKey(r.Param("userId"), r.GuidParam("keyId"));
                      LogAccess(r, $"removed an API key of {r.Param("userId")}");
                      return new OkDto { Ok = true };
                  });

            // the whole-access settings (local access, environment token)
            Admin("GET", "access", tag: "Access", summary: "Access settings", request: null, response: typeof(AccessSettingsDto),
                  handler: r => AccessSettings());
            Admin("PATCH", "access", tag: "Access", summary: "Change access settings",
                  request: typeof(AccessSettingsRequest), response: typeof(AccessSettingsDto),
                  description: "`trustThisMachine: false` makes people on the FPVTrackside machine sign in too. "
                      + "It needs an Admin user first, so nobody is locked out.",
                  handler: r =>
                  {
                      var body = r.BodyAs<AccessSettingsRequest>();
                      // Only a sent value changes trust; an empty body just returns the current
                      // settings.
                      if (body.TrustThisMachine.HasValue)
                      {
                          ApiUsers.SetTrustThisMachine(body.TrustThisMachine.Value);
                          LogAccess(r, $"trust this machine {(body.TrustThisMachine.Value ? "on" : "off")}");
                      }
                      return AccessSettings();
                  });

            Examples(new Dictionary<string, string>
            {
                ["POST auth/login"] = "{ \"name\": \"Alex\", \"password\": \"correct horse battery\" }",
                ["POST users"] = "{ \"name\": \"Alex\", \"role\": \"operator\", \"password\": \"correct horse battery\" }",
                ["PATCH users/{userId}"] = "{ \"role\": \"seeder\" }",
                ["POST users/{userId}/keys"] = "{ \"label\": \"Club dashboard\" }",
                ["PATCH access"] = "{ \"trustThisMachine\": false }"
            });
        }

        /// <summary>
        /// Every route goes through here; the Open and Admin helpers only fill in their defaults
        /// before calling it.
        /// </summary>
        void Add(ApiRoute route)
        {
            router.Add(route);
        }

        /// <summary>One endpoint that needs no sign-in (<see cref="ApiRoute.Role">ApiRole.None</see>).</summary>
        void Open(string method, string template, string tag, string summary,
                  Type request, Type response, Func<ApiRequest, object> handler, string description = null)
        {
            // OffUIThread is true because these handlers only touch ApiUsers and never the window.
            Add(new ApiRoute
            {
                Method = method, Template = template, Tag = tag, Summary = summary, Description = description,
                RequestType = request, ResponseType = response,
                Role = ApiRole.None, OffUIThread = true,
                Handler = handler
            });
        }

        /// <summary>One endpoint only an Admin (web user or API key) may call.</summary>
        void Admin(string method, string template, string tag, string summary,
                   Type request, Type response, Func<ApiRequest, object> handler,
                   string description = null, int status = 200, bool responseArray = false)
        {
            // Writes is worked out from the method, so every non-GET Admin route counts as a
            // write, including DELETE.
            Add(new ApiRoute
            {
                Method = method, Template = template, Tag = tag, Summary = summary, Description = description,
                RequestType = request, ResponseType = response, ResponseIsArray = responseArray,
                SuccessStatus = status,
                Writes = method != "GET",
                Role = ApiRole.Admin,
                OffUIThread = true,
                Handler = handler
            });
        }

        // ------------------------------------------------------------------ access
        //
        // Who is asking, who can change what, who the users are.

        /// <summary>Who the caller is and what they may do.</summary>
        object Me(ApiRequest r)
        {
            // The fallback to "none" for a caller who is not signed in comes from ApiAuth.RoleKey
            // and Caller; this method never checks Role itself.
            var caller = r.Caller;
            return new AccessMeDto
            {
                Role = ApiAuth.RoleKey(caller.Role),
                Name = caller.Name,
                Via = caller.Via,
                UserId = caller.User?.Id,
                CanManageUsers = caller.Role >= ApiRole.Admin,
                OnThisMachine = ApiAuth.IsTrustedLocal(r.Context),
                Roles = RoleList()
            };
        }

        /// <summary>Signs in as a web user with the name and password in the body.</summary>
        object Login(ApiRequest r)
        {
            var body = r.BodyAs<LoginRequest>();
            // Only a blank name or an empty password is refused here; a password of spaces still
            // goes on to the check, and the name is trimmed before it is looked up.
            if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrEmpty(body.Password))
                throw ApiException.BadRequest("send name and password");
            try
            {
                string token = ApiUsers.SignIn(body.Name.Trim(), body.Password,
                                               ApiAuth.RemoteAddress(r.Context), out var user, out var expires);
                LogAccess(r, user.Name + " signed in");
                return new LoginDto
                {
                    Token = token, Expires = expires.ToLocalTime(),
                    User = ToDto(user), Role = ApiAuth.RoleKey(user.Role)
                };
            }
            catch (ApiException e) when (e.Status == 401)
            {
                // The logged name is the trimmed one, the same name SignIn was given, so one
                // user's log lines match whatever spacing the client sent.
                LogAccess(r, $"failed sign-in as {body.Name.Trim()}");
                throw;
            }
        }

        /// <summary>Anyone with a password (a web session or an API key of a user) may change their own.</summary>
        object ChangeOwnPassword(ApiRequest r)
        {
            var user = r.Caller.User;
            if (user == null)
                throw ApiException.BadRequest("only a signed-in web user has a password to change");

            var body = r.BodyAs<PasswordChangeRequest>();
            // The hash is read again from ApiUsers instead of from r.Caller.User, so the check
            // uses the stored password. A null current password is checked as "", and a user
            // without a password gives a null hash to VerifyPassword.
            if (!ApiUsers.VerifyPassword(body.CurrentPassword ?? "", ApiUsers.Get(user.Id.ToString())?.PasswordHash))
                throw new ApiException(403, "forbidden", "the current password is wrong");

            // The nulls leave the name, role and disabled flag as they are, and only the password
            // changes. Ending the user's sessions, this one included, is described on the route and
            // is left to ApiUsers.Update.
            ApiUsers.Update(user.Id.ToString(), null, null, body.NewPassword, null);
            LogAccess(r, user.Name + " changed their password");
            return new OkDto { Ok = true, Message = "Password changed. Sign in again." };
        }

        /// <summary>
        /// Two trust values are returned: TrustThisMachine is the saved choice and TrustInEffect is
        /// what applies now. They can differ, because switching trust off needs an Admin user
        /// first.
        /// </summary>
        static AccessSettingsDto AccessSettings() => new AccessSettingsDto
        {
            TrustThisMachine = ApiUsers.TrustThisMachineSetting,
            TrustInEffect = ApiUsers.TrustThisMachine,
            HasAdmin = ApiUsers.HasAdmin,
            EnvironmentTokenSet = ApiAuth.ConfiguredTokens().Length > 0,
            Roles = RoleList()
        };

        /// <summary>
        /// Each Key here must match what ApiAuth.ParseRole accepts.
        /// </summary>
        static List<RoleDto> RoleList() => new List<RoleDto>
        {
            new RoleDto { Key = "seeder", Name = "Seeder",
                          Description = "Run Seeder stages: create them, send races to FPVTrackside, enter, reset and lock stage results." },
            new RoleDto { Key = "operator", Name = "Operator",
                          Description = "Run the event: pilots, rounds, races, laps, race control, sound, OBS scenes and the on-screen view, plus everything Seeder can do." },
            new RoleDto { Key = "admin", Name = "Admin",
                          Description = "Everything: also settings, OBS setup, menu commands, opening other events, and web users." }
        };

        static UserDto ToDto(ApiUser u) => new UserDto
        {
            Id = u.Id, Name = u.Name, Role = ApiAuth.RoleKey(u.Role), Disabled = u.Disabled,
            HasPassword = !string.IsNullOrEmpty(u.PasswordHash), Created = u.Created.ToLocalTime(),
            Keys = u.Keys.Select(ToDto).ToList()
        };

        /// <summary>
        /// Only the stored prefix plus an ellipsis is returned; the full key is shown only once,
        /// when it is created.
        /// </summary>
        static KeyDto ToDto(ApiUserKey k) => new KeyDto { Id = k.Id, Label = k.Label, Prefix = k.Prefix + "…", Created = k.Created.ToLocalTime() };

        /// <summary>
        /// Name falls back to "anonymous" so that a failed sign-in, where there is no caller yet,
        /// can still be logged.
        /// </summary>
        static void LogAccess(ApiRequest r, string what) =>
            Tools.Logger.HTTP.Log(typeof(RestApi), $"Access: {what} (by {r.Caller?.Name ?? "anonymous"} from {ApiAuth.RemoteAddress(r.Context)})");

        /// <summary>The window, for the endpoints that need one; refuses cleanly where there is none.</summary>
        IAppControl App
            => app ?? throw new ApiException(501, "not_available",
                "this FPVTrackside has no window to control (e.g. the API sandbox)");

        /// <summary>The announcer, likewise.</summary>
        SoundManager Sounds
            => soundManager ?? throw new ApiException(501, "not_available", "this FPVTrackside has no sound (e.g. the API sandbox)");

        void RegisterApp()
        {
            // ---- the window ----

            Get("app", tag: "Interface", summary: "What the FPVTrackside window is showing", response: typeof(AppState),
                description: "The tab and live scene on screen, every tab and scene you can switch to, the "
                    + "side-panel and overlay switches, the race-director buttons currently shown, timing systems and OBS.",
                handler: r => AppState());

            Write("PUT", "app/tab", tag: "Interface", summary: "Switch tab", request: typeof(TabRequest), response: typeof(AppState),
                description: "Tab names are listed in GET /app (`Rounds`, `Live`, `Replay`, `Lap Records`, "
                    + "`Lap Count`, `Points`, `Channel List`, `RSSI Analyser`, `Photo Booth`, `Patreons`); case and spaces "
                    + "are ignored. A disabled tab (Replay with no recording) is refused with 409.",
                handler: r => { ShowTab(Required(r.BodyAs<TabRequest>().Tab, "tab")); return AppState(); });

            Write("PUT", "app/scene", tag: "Interface", summary: "Switch the live scene", request: typeof(SceneRequest),
                  response: typeof(AppState),
                  description: "Shows the Live tab on the given scene: `PreRace`, `VideoCheck`, `Race`, `FinishLine`, "
                      + "`RaceResults`, `EventStatus`, `Commentators`, `Clear`, or `Auto` (whatever suits the race "
                      + "state, like clicking the Live tab).",
                  handler: r => { ShowScene(Required(r.BodyAs<SceneRequest>().Scene, "scene")); return AppState(); });

            Write("PATCH", "app/view", tag: "Interface", summary: "Change the on-screen switches", request: typeof(AppViewChange),
                  response: typeof(AppState),
                  description: "Pilot list, worm, laps under the video tiles, subtitles, TTS/WAV mute, auto-runner "
                      + "pause and timer, channel tiles (`channelVisibility` +1 shows more, -1 fewer) and re-ordering "
                      + "them. Anything left out is unchanged.",
                  handler: r =>
                  {
                      var change = r.BodyAs<AppViewChange>();
                      // A null body, such as the literal JSON null, changes nothing and still
                      // returns the current state.
                      if (change != null) App.SetView(change);
                      return AppState();
                  });

            Write("POST", "app/replay", tag: "Interface", summary: "Replay a race", request: typeof(ReplayRequest),
                  response: typeof(AppState),
                  description: "Selects the race and opens it on the Replay tab. Refused (409) while a race is "
                      + "running or when the race has no recording.",
                  handler: r =>
                  {
                      var body = r.BodyAs<ReplayRequest>();
                      if (body.RaceId == null) throw ApiException.BadRequest("'raceId' is required");
                      ShowReplay(body.RaceId.Value);
                      return AppState();
                  });

            Write("POST", "app/channel-groups/{group}/crashed-out", tag: "Interface",
                  summary: "Toggle a channel group's tile (crashed out)", request: null, response: typeof(AppState),
                  description: "The same as the toggle-view keyboard shortcut for that group (group 1 is the first).",
                  handler: r =>
                  {
                      // The route numbers groups from 1 while ToggleCrashedOut counts from 0, so
                      // group 1 becomes index 0. Zero, negative and non-numeric values are refused
                      // before the shift.
                      if (!int.TryParse(r.Param("group"), out int group) || group < 1)
                          throw ApiException.BadRequest("'group' is the channel group number, from 1");
                      ToggleCrashedOut(group - 1);
                      return AppState();
                  });

            Get("app/commands", tag: "Interface", summary: "Every command the window can run",
                response: typeof(AppCommandInfo), array: true,
                description: "Menu items, keyboard-shortcut actions, settings dialogs and new windows, by name. "
                    + "Run one with POST /app/commands/{name}.",
                handler: r => Commands().Select(c => new AppCommandInfo { Name = c.Name, Group = c.Group, Summary = c.Summary, RaceControl = c.RaceControl }).ToList());

            Write("POST", "app/commands/{name}", tag: "Interface", summary: "Run a command", request: null, response: typeof(AppState),
                  description: "Names come from GET /app/commands. Race-control commands need "
                      + "\"HTTP Server race controls enabled\". Commands that open a dialog show it on the "
                      + "FPVTrackside screen.",
                  handler: r =>
                  {
                      string name = r.Param("name");
                      // Names are matched without regard to case, and the first match wins if two
                      // commands share a name.
                      var command = Commands().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                      if (command == null) throw ApiException.NotFound($"command '{name}'");
                      // Only commands marked RaceControl need the race-control setting; all other
                      // commands run with just this route's role check.
                      if (command.RaceControl) RequireRaceControl();
                      command.Run();
                      Log($"command {command.Name}");
                      return AppState();
                  });

            Get("app/events", tag: "Interface", summary: "List the events FPVTrackside has",
                response: typeof(EventListItemDto), array: true,
                handler: r => Events());

            Write("POST", "app/events/{eventId}/open", tag: "Interface", summary: "Open another event",
                  request: null, response: typeof(OkDto),
                  description: "FPVTrackside closes this event and loads the other one, which restarts the web "
                      + "server: the API is unavailable for a few seconds afterwards. Refused (409) while a race "
                      + "is running.",
                  handler: r =>
                  {
                      Guid id = r.GuidParam("eventId");
                      // The id is checked against the event list before LeaveEvent, because after
                      // LeaveEvent the server goes down and could no longer report a 404.
                      if (!Events().Any(e => e.Id == id)) throw ApiException.NotFound("event");
                      // The response is sent while the window is switching events; the web server
                      // restarts afterwards, so the caller should expect a short outage.
                      LeaveEvent(w => w.OpenEvent(id));
                      return new OkDto { Ok = true };
                  });

            Write("POST", "app/event-selector", tag: "Interface", summary: "Close the event and go back to event selection",
                  request: null, response: typeof(OkDto),
                  description: "The web server stops with the event; nothing answers until an event is opened "
                      + "again on the FPVTrackside machine.",
                  handler: r => { LeaveEvent(w => w.BackToEventSelector()); return new OkDto { Ok = true }; });

            Write("POST", "app/restart", tag: "Interface", summary: "Reload the event", request: null, response: typeof(OkDto),
                  description: "Like saving a setting that needs a restart. The API is unavailable for a few seconds.",
                  handler: r => { LeaveEvent(w => w.Restart()); return new OkDto { Ok = true }; });

            // ---- race control ----

            Write("POST", "race-control/clear", tag: "Race control", summary: "Clear the race (the Clear button)",
                  request: null, response: typeof(RaceControlDto),
                  handler: r => { RequireRaceControl(); App.ClearRace(); return RaceControlState(); });
            Write("POST", "race-control/resume", tag: "Race control", summary: "Resume the selected finished race",
                  request: null, response: typeof(RaceControlDto),
                  description: "Picks the race up where it ended, as the Resume button does.",
                  handler: r =>
                  {
                      RequireRaceControl();
                      Race race = RaceManager.CurrentRace;
                      // Resume only makes sense for a race that has ended, so no race or an
                      // unfinished one gives 409 before the window is touched.
                      if (race == null || !race.Ended) throw ApiException.Conflict("the selected race hasn't finished");
                      App.ResumeRace();
                      return RaceControlState();
                  });
            Write("POST", "race-control/emergency-stop", tag: "Race control", summary: "Emergency stop",
                  request: null, response: typeof(RaceControlDto),
                  description: "Ends the race and plays the emergency-stop sound.",
                  handler: r => { RequireRaceControl(); App.EmergencyStop(); return RaceControlState(); });
            Write("POST", "race-control/start-stop-next", tag: "Race control", summary: "The start/stop/next shortcut",
                  request: null, response: typeof(RaceControlDto),
                  description: "Whatever the space-bar shortcut would do now: start, stop, or go to the next race "
                      + "from the results. Shows the Live tab first.",
                  handler: r => { RequireRaceControl(); StartStopNext(); return RaceControlState(); });

            // ---- sound ----

            Get("sound", tag: "Sound", summary: "List the sounds that can be played",
                response: typeof(SoundListDto), handler: r => new SoundListDto { Sounds = SoundNames.ToList() });
            Write("POST", "sound/play", tag: "Sound", summary: "Play a sound or announcement",
                  request: typeof(SoundRequest), response: typeof(OkDto),
                  description: "`announceRace`, `announceResults`, `hurryUp`, `untilRaceStart`, `timeRemaining`, "
                      + "`raceOver`, `flag` (also records a flag), `custom1`…`custom5`, `say` (speaks `text`), or "
                      + "any sound name from GET /sound.",
                  handler: r =>
                  {
                      var body = r.BodyAs<SoundRequest>();
                      PlaySound(Required(body.Sound, "sound"), body.Text);
                      return new OkDto { Ok = true };
                  });
            Write("POST", "sound/stop", tag: "Sound", summary: "Stop the sound playing now", request: null, response: typeof(OkDto),
                  handler: r => { Sounds.StopSound(); return new OkDto { Ok = true }; });

            // ---- OBS ----

            Get("obs", tag: "OBS", summary: "OBS remote control status", response: typeof(AppObsState),
                handler: r => ObsState());
            Write("PATCH", "obs", tag: "OBS", summary: "Pause, resume or reconnect OBS remote control",
                  request: typeof(AppObsChange), response: typeof(AppObsState),
                  description: "`active: false` stops FPVTrackside sending its automatic OBS changes (the same "
                      + "as the pause shortcut); `reconnect: true` drops and re-opens the connection.",
                  handler: r =>
                  {
                      var change = r.BodyAs<AppObsChange>();
                      // Active is three-valued: null leaves OBS as it is, true resumes and false
                      // pauses. Reconnect only acts on an explicit true, so null and false do
                      // nothing.
                      if (change.Active.HasValue) App.ObsActive = change.Active.Value;
                      // Reconnect runs after any pause or resume, so a body with both values
                      // applies the pause state first and then re-opens the connection.
                      if (change.Reconnect == true) App.ObsReconnect();
                      return ObsState();
                  });

            Get("obs/{list}", tag: "OBS", summary: "List OBS scenes, sources, filters or hotkeys",
                response: typeof(ObsListDto),
                description: "`list` is `scenes`, `sources`, `filters` or `hotkeys`. Asks OBS, so it can take a few seconds.",
                handler: r => ObsList(r.Param("list")));

            Write("PUT", "obs/scene", tag: "OBS", summary: "Switch OBS's program scene", request: typeof(ObsSceneRequest),
                  response: typeof(OkDto),
                  handler: r =>
                  {
                      string scene = Required(r.BodyAs<ObsSceneRequest>().Scene, "scene");
                      // Required runs first, so a missing scene gives 400 before RequireObs is
                      // checked.
                      RequireObs(); App.ObsSetScene(scene);
                      return new OkDto { Ok = true };
                  });

            Write("POST", "obs/trigger", tag: "OBS", summary: "Fire one of FPVTrackside's OBS triggers",
                  request: typeof(ObsTriggerRequest), response: typeof(OkDto),
                  description: "Runs every OBS rule set up for that trigger (e.g. `PreRaceScene`, `RaceEnd`, "
                      + "`PointsTab`). Triggers are listed in GET /obs.",
                  handler: r =>
                  {
                      ObsTrigger(Required(r.BodyAs<ObsTriggerRequest>().Trigger, "trigger"));
                      return new OkDto { Ok = true };
                  });

            Write("POST", "obs/hotkey", tag: "OBS", summary: "Press an OBS hotkey by name", request: typeof(ObsHotkeyRequest),
                  response: typeof(OkDto), description: "Names from GET /obs/hotkeys.",
                  handler: r =>
                  {
                      string name = Required(r.BodyAs<ObsHotkeyRequest>().Name, "name");
                      RequireObs(); App.ObsHotkey(name);
                      return new OkDto { Ok = true };
                  });

            Write("POST", "obs/filter", tag: "OBS", summary: "Switch a source filter on or off",
                  request: typeof(ObsFilterRequest), response: typeof(OkDto),
                  handler: r =>
                  {
                      var body = r.BodyAs<ObsFilterRequest>();
                      string source = Required(body.Source, "source"), filter = Required(body.Filter, "filter");
                      RequireObs(); App.ObsSourceFilter(source, filter, body.Enabled);
                      return new OkDto { Ok = true };
                  });

            Get("obs/config", tag: "OBS", summary: "OBS remote control settings and rules", response: typeof(AppObsConfig),
                description: "The password is never returned (`********` when one is set).",
                handler: r => App.GetObsConfig());

            Write("PUT", "obs/config", tag: "OBS", summary: "Replace OBS remote control settings and rules",
                  request: typeof(AppObsConfig), response: typeof(AppObsConfig),
                  description: "Saved and applied straight away (the connection is re-opened). Leave `password` "
                      + "null or `********` to keep the saved one. A rule's `action` is `scene` (scene), `filter` "
                      + "(source, filter, enable), `hotkeyName` (hotkey) or `hotkeySequence` (hotkey = an OBS key name "
                      + "such as `OBS_KEY_F1`, modifiers = e.g. `Control, Shift`).",
                  handler: r =>
                  {
                      var config = r.BodyAs<AppObsConfig>();
                      // A null config is caught here so it gives a 400 and does not reach
                      // SetObsConfig.
                      if (config == null) throw ApiException.BadRequest("a config is required");
                      // An ArgumentException from SetObsConfig, which is how a bad rule is
                      // reported, becomes a 400 carrying the same message.
                      try { App.SetObsConfig(config); }
                      catch (ArgumentException e) { throw ApiException.BadRequest(e.Message); }
                      Log("OBS config saved");
                      // The config is read back after saving so that the response shows what was
                      // stored, with the password masked, and not the body that was sent.
                      return App.GetObsConfig();
                  });

            // ---- settings ----

            Get("settings", tag: "Settings", summary: "List the settings groups and their fields",
                response: typeof(AppSettingsInfo), array: true,
                handler: r => App.SettingsGroups.Select(AppSettings.Describe).ToList());

            Get("settings/{group}", tag: "Settings", summary: "Get a settings group", response: typeof(object),
                description: "Field names and types are in GET /settings. Secrets (passwords, keys, tokens) come back as `********`.",
                handler: r => AppSettings.Get(SettingsGroup(r.Param("group"))));

            Write("PATCH", "settings/{group}", tag: "Settings", summary: "Change settings", request: null, response: typeof(AppSettingsResult),
                  description: "Body: a JSON object with just the fields to change. Saved straight away, as the "
                      + "settings dialog's OK does. `needsRestart` says whether a changed field only takes effect "
                      + "after POST /app/restart.",
                  handler: r =>
                  {
                      var result = AppSettings.Set(SettingsGroup(r.Param("group")), r.BodyAs<JObject>());
                      // Changed may be null, so the log line then lists no fields.
                      Log($"settings {r.Param("group")} {string.Join(",", result.Changed ?? new List<string>())}");
                      return result;
                  });

            // ---- export ----

            Get("export/{table}", tag: "Export", summary: "Get an export table", response: typeof(ExportTableDto),
                description: "`table` is `pbs`, `raw-laps` or `race-results`"
                    + " — the tables behind the Export menu. `?decimals=` overrides the export decimal places.",
                query: new[] { "decimals" },
                handler: Export);

            Examples(new Dictionary<string, string>
            {
                ["PUT app/tab"] = "{ \"tab\": \"Lap Records\" }",
                ["PUT app/scene"] = "{ \"scene\": \"RaceResults\" }",
                ["PATCH app/view"] = "{ \"pilotListVisible\": false, \"wormVisible\": true }",
                ["POST app/replay"] = "{ \"raceId\": \"{{race.id}}\" }",
                ["POST sound/play"] = "{ \"sound\": \"say\", \"text\": \"Pilots to the start line\" }",
                ["PATCH obs"] = "{ \"active\": true }",
                ["PUT obs/scene"] = "{ \"scene\": \"Race\" }",
                ["POST obs/trigger"] = "{ \"trigger\": \"PreRaceScene\" }",
                ["POST obs/hotkey"] = "{ \"name\": \"OBSBasic.StartRecording\" }",
                ["POST obs/filter"] = "{ \"source\": \"Camera\", \"filter\": \"Blur\", \"enabled\": true }",
                ["PATCH settings/{group}"] = "{ \"preRaceScene\": true }"
            });
        }

        static string Required(string value, string field)
        {
            if (string.IsNullOrWhiteSpace(value)) throw ApiException.BadRequest($"'{field}' is required");
            // The trimmed value is returned, so callers never get surrounding whitespace.
            // Whitespace alone counts as missing.
            return value.Trim();
        }

        /// <summary>The letters and digits of a name, in lower case.</summary>
        static string Slug(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        /// <summary>The scene names GET /app and the API's scene endpoints use: "Auto" first, then the window's, then "Commentators".</summary>
        IEnumerable<string> SceneNames()
        {
            // Auto and Commentators are API-level scenes added on either side of the window's own
            // list.
            yield return "Auto";
            foreach (string scene in App.Scenes) yield return scene;
            yield return "Commentators";
        }

        AppState AppState()
        {
            var view = App.View;
            // The current race is read once so that the checks for ReplayAvailable all see the
            // same race.
            var race = RaceManager.CurrentRace;
            return new AppState
            {
                Tab = App.CurrentTab,
                Tabs = App.Tabs.ToList(),
                Scene = App.CurrentScene,
                Scenes = SceneNames().ToList(),
                PilotListVisible = view.PilotListVisible,
                WormVisible = view.WormVisible,
                LapsVisible = view.LapsVisible,
                SubtitlesEnabled = view.SubtitlesEnabled,
                MuteTts = soundManager?.MuteTTS ?? false,
                MuteWav = soundManager?.MuteWAV ?? false,
                AutoRunnerPaused = view.AutoRunnerPaused,
                AutoRunnerState = view.AutoRunnerState,
                AutoRunnerTimerSeconds = view.AutoRunnerTimerSeconds,
                ReplayAvailable = race != null && race.Ended && App.HasReplay(race),
                RaceRunning = RaceManager.RaceRunning,
                Buttons = App.Buttons.ToList(),
                TimingSystems = RaceManager.TimingSystemManager.AllSystems
                    .Select(t => new AppTimingSystem { Type = t.Type.ToString(), Name = t.ToString(), Connected = t.Connected }).ToList(),
                Obs = ObsState()
            };
        }
    }
}
