// Stand-in for the host program's window (Melraren.IAppControl): its tabs and live scenes, the
// on-screen switches, the race director's buttons, the auto runner, OBS and settings. Nothing is
// drawn; the window keeps the state it would show and acts on the race manager and the host program.
using Melraren;
using RaceLib;
using Sound;

namespace HostProgram
{
    public class Window : IAppControl, IDisposable
    {
        public static readonly string[] TabNames =
            { "Rounds", "Live", "Replay", "Lap Records", "Lap Count", "Points", "Channel List", "RSSI Analyser", "Photo Booth", "Patreons" };
        public static readonly string[] SceneNames =
            { "PreRace", "VideoCheck", "Race", "FinishLine", "RaceResults", "EventStatus", "Clear" };

        private readonly Program host;
        private readonly EventManager eventManager;
        private readonly SoundManager sounds;
        private readonly ObsConnection obs;
        private readonly Settings settings;
        private readonly AppView view = new AppView { PilotListVisible = true, WormVisible = true, LapsVisible = true };
        private readonly HashSet<int> crashedOut = new HashSet<int>();
        private bool autoRunnerPaused;
        /// <summary>When the auto runner's countdown ends; null while it waits or is paused.</summary>
        private DateTime? nextRaceStart;
        /// <summary>The countdown left when it was paused.</summary>
        private TimeSpan? pausedLeft;

        public Window(Program host, EventManager eventManager, SoundManager sounds, ObsConnection obs, Settings settings)
        {
            this.host = host;
            this.eventManager = eventManager;
            this.sounds = sounds;
            this.obs = obs;
            this.settings = settings;
            VisibleChannels = eventManager.Channels.Length;
            RaceManager.OnRaceStart += RaceStarted;
            RaceManager.OnRaceEnd += RaceEnded;
        }

        private RaceManager RaceManager => eventManager.RaceManager;
        private Race Current => RaceManager.CurrentRace;

        public string CurrentTab { get; private set; } = "Rounds";
        public string CurrentScene { get; private set; } = "PreRace";
        /// <summary>How many channel tiles the live view shows, and in which order.</summary>
        public int VisibleChannels { get; private set; }
        public Channel[] TileOrder { get; private set; }
        public IReadOnlyCollection<int> CrashedOut => crashedOut;
        public Sound.SoundManager Sounds => sounds;

        public IEnumerable<AppTabInfo> Tabs => TabNames.Select(name => new AppTabInfo
        {
            Name = name,
            // Only a timing system with a receiver has signal strengths to analyse.
            Visible = name != "RSSI Analyser" || RaceManager.TimingSystemManager.AllSystems.Any(t => t.Type != Timing.TimingSystemType.Manual),
            Enabled = name != "Replay" || (Current != null && Current.Ended && HasReplay(Current)),
        }).ToArray();

        public void ShowTab(string tab)
        {
            CurrentTab = tab;
            if (tab == "Live") CurrentScene = AutoScene();
            obs.Trigger(tab.Replace(" ", "") + "Tab");
        }

        public IEnumerable<string> Scenes => SceneNames;

        /// <summary>The scene that suits the race state.</summary>
        private string AutoScene() =>
            Current == null ? "EventStatus" : Current.Ended ? "RaceResults" : Current.Running ? "Race" : "PreRace";

        public void ShowLive() => ShowScene(AutoScene());

        public void ShowScene(string scene)
        {
            CurrentTab = "Live";
            CurrentScene = scene;
            obs.Trigger(scene + "Scene");
        }

        public void ShowCommentators() => ShowScene("Commentators");

        public AppView View
        {
            get
            {
                view.AutoRunnerPaused = autoRunnerPaused;
                view.AutoRunnerState = !settings.General.AutoRunner ? "off" : autoRunnerPaused ? "paused"
                    : nextRaceStart == null ? "waiting for the race to end" : "counting down";
                view.AutoRunnerTimerSeconds = autoRunnerPaused ? pausedLeft?.TotalSeconds
                    : nextRaceStart.HasValue ? Math.Max(0, (nextRaceStart.Value - DateTime.Now).TotalSeconds) : null;
                return view;
            }
        }

        public void SetView(AppViewChange change)
        {
            if (change.PilotListVisible.HasValue) view.PilotListVisible = change.PilotListVisible.Value;
            if (change.WormVisible.HasValue) view.WormVisible = change.WormVisible.Value;
            if (change.LapsVisible.HasValue) view.LapsVisible = change.LapsVisible.Value;
            if (change.SubtitlesEnabled.HasValue) view.SubtitlesEnabled = change.SubtitlesEnabled.Value;
            if (change.MuteTts.HasValue) sounds.MuteTTS = change.MuteTts.Value;
            if (change.MuteWav.HasValue) sounds.MuteWAV = change.MuteWav.Value;
            if (change.AutoRunnerPaused.HasValue) PauseAutoRunner(change.AutoRunnerPaused.Value);
            if (change.AutoRunnerAddSeconds.HasValue)
            {
                var add = TimeSpan.FromSeconds(change.AutoRunnerAddSeconds.Value);
                nextRaceStart += add;
                pausedLeft += add;
            }
            if (change.ChannelVisibility.HasValue)
                VisibleChannels = Math.Clamp(VisibleChannels + change.ChannelVisibility.Value, 1, Math.Max(1, eventManager.Channels.Length));
            if (change.ReorderChannels == true && Current != null)
            {
                // The tiles go in the order of the race's standings, the pilots without a result last.
                var order = eventManager.ResultManager.GetOrderedResults(Current).Select(r => Current.GetChannel(r.Pilot)).ToList();
                TileOrder = order.Concat(Current.PilotChannelsSafe.Select(pc => pc.Channel)).Where(c => c != null).Distinct().ToArray();
            }
        }

        private void PauseAutoRunner(bool pause)
        {
            if (pause == autoRunnerPaused) return;
            autoRunnerPaused = pause;
            if (pause) { pausedLeft = nextRaceStart - DateTime.Now; nextRaceStart = null; }
            else { nextRaceStart = DateTime.Now + pausedLeft; pausedLeft = null; }
        }

        private void RaceStarted(Race race) => obs.Trigger("RaceStart");

        private void RaceEnded(Race race)
        {
            var wait = TimeSpan.FromSeconds(settings.General.TimeBetweenRacesSeconds);
            if (autoRunnerPaused) pausedLeft = wait; else nextRaceStart = DateTime.Now + wait;
            obs.Trigger("RaceEnd");
        }

        public DateTime? NextRaceStartTime => settings.General.AutoRunner ? nextRaceStart : null;

        public IEnumerable<string> Buttons
        {
            get
            {
                if (Current == null) return new[] { "Next" };
                if (RaceManager.PreRaceStartDelay) return new[] { "Stop" };
                if (Current.Running) return new[] { "Stop", "Emergency Stop" };
                if (Current.Ended) return new[] { "Resume", "Reset", "Clear", "Next" };
                return new[] { "Start", "Video Check", "Previous", "Next" };
            }
        }

        public void StartRaceWithVideoCheck()
        {
            if (settings.General.AutoRaceStartVideoCheck) VideoCheck();
            RaceManager.StartRace();
        }

        public void StopRace() => RaceManager.EndRace();

        public void EmergencyStop()
        {
            RaceManager.EndRace();
            sounds.PlaySound(SoundKey.EmergencyStop);
        }

        public void ClearRace()
        {
            RaceManager.ClearRace();
            if (CurrentTab == "Live") CurrentScene = AutoScene();
        }

        /// <summary>Picks the finished race up where it ended.</summary>
        public void ResumeRace()
        {
            if (Current == null || !Current.Ended) return;
            Current.End = default;
            using (var db = DatabaseFactory.Open(eventManager.EventId)) db.Update(Current);
        }

        public void StartStopNext()
        {
            if (Current == null || Current.Ended) NextUnfinishedRace();
            else if (Current.Running || RaceManager.PreRaceStartDelay) StopRace();
            else StartRaceWithVideoCheck();
        }

        public void NextRace() => RaceManager.SetRace(RaceManager.GetNextRace(false, false));
        public void NextButton() => NextUnfinishedRace();
        public void NextUnfinishedRace() => RaceManager.SetRace(RaceManager.GetNextRace(true, false));
        public void PreviousRace() => RaceManager.SetRace(RaceManager.GetPrevRace());

        public void ResetRace()
        {
            if (Current != null) RaceManager.ResetRace(Current);
        }

        public void VideoCheck()
        {
            ShowScene("VideoCheck");
            sounds.AnnounceRace(Current, true);
        }

        /// <summary>There is no video device: every race that ran counts as recorded.</summary>
        public bool HasReplay(Race race) => race.Started;

        public void ShowReplay(Race race)
        {
            RaceManager.SetRace(race);
            CurrentTab = "Replay";
        }

        public void ToggleCrashedOut(int channelGroup)
        {
            if (!crashedOut.Remove(channelGroup)) crashedOut.Add(channelGroup);
        }

        public bool ObsEnabled => obs.Enabled;
        public bool ObsConnected => obs.Connected;
        public bool ObsAvailable => obs.Enabled && obs.Connected;
        public bool ObsActive { get => obs.Active; set => obs.Active = value; }

        /// <summary>What the window tells OBS about: each tab and scene shown, and the race starting and ending.</summary>
        public IEnumerable<string> ObsTriggers =>
            TabNames.Select(t => t.Replace(" ", "") + "Tab").Concat(SceneNames.Append("Commentators").Select(s => s + "Scene")).Concat(new[] { "RaceStart", "RaceEnd" });

        public void ObsReconnect() => obs.Reconnect();
        public Task<string[]> ObsList(string what) => Task.FromResult(obs.List(what));
        public void ObsSetScene(string scene) => obs.SetScene(scene);
        public void ObsTrigger(string trigger) => obs.Trigger(trigger);
        public void ObsHotkey(string name) => obs.Hotkey(name);
        public void ObsSourceFilter(string source, string filter, bool enabled) => obs.SourceFilter(source, filter, enabled);
        public AppObsConfig GetObsConfig() => obs.GetConfig();
        public void SetObsConfig(AppObsConfig config) => obs.SetConfig(config, ObsTriggers);

        public IEnumerable<AppSettingsGroup> SettingsGroups => settings.Groups;

        /// <summary>The window's own menu items: the exports, saved as CSV in the data directory.</summary>
        public IEnumerable<AppCommand> Commands => new[]
        {
            new AppCommand("export-pbs", "Export", "Save the personal bests as pbs.csv", () => Export("pbs.csv", eventManager.LapRecordManager.ExportPBs(2))),
            new AppCommand("export-race-results", "Export", "Save the race results as race-results.csv", () => Export("race-results.csv", RaceManager.GetRaceResultsText(Units.Metric, 2))),
        };

        private void Export(string name, string[][] rows) =>
            File.WriteAllLines(Path.Combine(host.DataDirectory, name), rows.Select(row => string.Join(",", row.Select(cell => "\"" + (cell ?? "").Replace("\"", "\"\"") + "\""))));

        public void OpenEvent(Guid eventId) => host.OpenEvent(eventId);
        public void BackToEventSelector() => host.BackToEventSelector();
        public void Restart() => host.OpenEvent(eventManager.EventId);

        public void Dispose()
        {
            RaceManager.OnRaceStart -= RaceStarted;
            RaceManager.OnRaceEnd -= RaceEnded;
        }
    }
}
