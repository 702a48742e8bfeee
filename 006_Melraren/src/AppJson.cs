using System;
using System.Collections.Generic;
using Tools;
using System.Text.RegularExpressions;

namespace Melraren
{
    /// <summary>
    /// A narrower shape than AppState, with the same toggles and auto-runner fields but no mute
    /// flags, tabs, scenes or hardware.
    /// </summary>
    public class AppView
    {
        /// <summary>
        /// Gets the value indicating whether the pilot list is visible.
        /// </summary>
        public bool PilotListVisible { get; set; }
        /// <summary>
        /// Gets the value indicating whether the worm is visible.
        /// </summary>
        public bool WormVisible { get; set; }
        /// <summary>
        /// Gets the value indicating whether the laps view is visible.
        /// </summary>
        public bool LapsVisible { get; set; }
        /// <summary>
        /// Gets the value indicating whether subtitles are enabled.
        /// </summary>
        public bool SubtitlesEnabled { get; set; }
        /// <summary>
        /// Gets the value indicating whether the auto-runner is paused.
        /// </summary>
        public bool AutoRunnerPaused { get; set; }
        /// <summary>
        /// Gets the auto-runner state.
        /// </summary>
        public string AutoRunnerState { get; set; }
        /// <summary>
        /// Gets the auto-runner timer in seconds, when one is active.
        /// </summary>
        public double? AutoRunnerTimerSeconds { get; set; }
    }

    /// <summary>
    /// Load and Save take and return object, and nothing here checks the instance against Type, so
    /// a caller must keep them matched.
    /// </summary>
    public class AppSettingsGroup
    {
        /// <summary>
        /// Gets the settings group name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets the settings group summary.
        /// </summary>
        public string Summary { get; set; }
        /// <summary>
        /// Gets the settings type.
        /// </summary>
        public Type Type { get; set; }
        /// <summary>
        /// Loads the settings instance.
        /// </summary>
        public Func<object> Load { get; set; }
        /// <summary>
        /// Saves the supplied settings instance.
        /// </summary>
        public Action<object> Save { get; set; }
        /// <summary>
        /// Indicates whether a setting requires restart when changed.
        /// </summary>
        public Func<System.Reflection.PropertyInfo, bool> NeedsRestart { get; set; }
    }

    public class AppCommand
    {
        /// <summary>
        /// raceControl defaults to false, so a command counts as race control only when a caller
        /// passes true.
        /// </summary>
        public AppCommand(string name, string group, string summary, Action run, bool raceControl = false)
        {
            Name = name;
            Group = group;
            Summary = summary;
            Run = run;
            RaceControl = raceControl;
        }
        public string Name { get; set; }
        public string Group { get; set; }
        public string Summary { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the command is a race-control command.
        /// </summary>
        public bool RaceControl { get; set; }
        public Action Run { get; set; }
    }

    /// <summary>
    /// Carries the AppView toggles plus the mute flags, tab and scene lists, timing hardware and
    /// OBS status, so a client gets the whole picture in one object.
    /// </summary>
    public class AppState
    {
        public string Tab { get; set; }
        public List<AppTabInfo> Tabs { get; set; }
        public string Scene { get; set; }
        public List<string> Scenes { get; set; }
        public bool PilotListVisible { get; set; }
        public bool WormVisible { get; set; }
        public bool LapsVisible { get; set; }
        public bool SubtitlesEnabled { get; set; }
        public bool MuteTts { get; set; }
        public bool MuteWav { get; set; }
        public bool AutoRunnerPaused { get; set; }
        /// <summary>
        /// Gets the auto-runner state.
        /// </summary>
        public string AutoRunnerState { get; set; }
        /// <summary>
        /// Gets the auto-runner timer in seconds, when one is active.
        /// </summary>
        public double? AutoRunnerTimerSeconds { get; set; }
        public bool ReplayAvailable { get; set; }
        public bool RaceRunning { get; set; }
        public List<string> Buttons { get; set; }
        public List<AppTimingSystem> TimingSystems { get; set; }
        public AppObsState Obs { get; set; }
    }

    public class AppTabInfo
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
    }

    public class AppTimingSystem
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public bool Connected { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// Every member is nullable, so a request may carry only the toggles it sets; an omitted one
    /// stays null, which differs from false.
    /// </summary>
    public class AppViewChange
    {
        public bool? PilotListVisible { get; set; }
        public bool? WormVisible { get; set; }
        public bool? LapsVisible { get; set; }
        public bool? SubtitlesEnabled { get; set; }
        public bool? MuteTts { get; set; }
        public bool? MuteWav { get; set; }
        public bool? AutoRunnerPaused { get; set; }
        public double? AutoRunnerAddSeconds { get; set; }
        public int? ChannelVisibility { get; set; }
        public bool? ReorderChannels { get; set; }
    }

    public class AppObsState
    {
        public bool Enabled { get; set; }
        public bool Connected { get; set; }
        public bool Active { get; set; }
        public List<string> Triggers { get; set; }
    }

    /// <summary>
    /// Both members are nullable, so null marks a part not requested rather than false.
    /// </summary>
    public class AppObsChange
    {
        public bool? Active { get; set; }
        public bool? Reconnect { get; set; }
    }

    public class AppObsRule
    {
        public string Trigger { get; set; }
        public string Action { get; set; }
        public string Scene { get; set; }
        public string Source { get; set; }
        public string Filter { get; set; }
        /// <summary>
        /// Nullable so a rule can leave Enable unset, which differs from false.
        /// </summary>
        public bool? Enable { get; set; }
        public string Hotkey { get; set; }
        public string Modifiers { get; set; }
    }

    /// <summary>
    /// OBS remote control settings: where obs-websocket listens and the rules run on each trigger.
    /// </summary>
    public class AppObsConfig
    {
        public bool Enabled { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Password { get; set; }
        public List<AppObsRule> Rules { get; set; }
    }

    public class AppSettingField
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public List<string> Values { get; set; }
        public bool NeedsRestart { get; set; }
    }

    public class AppSettingsInfo
    {
        public string Name { get; set; }
        public string Summary { get; set; }
        public List<AppSettingField> Fields { get; set; }
    }

    public class AppSettingsResult
    {
        /// <summary>
        /// Typed as object so one result shape can carry the instance of any settings group.
        /// </summary>
        public object Settings { get; set; }
        public List<string> Changed { get; set; }
        public bool NeedsRestart { get; set; }
    }

    /// <summary>
    /// Mirrors AppCommand without Run, so this shape never holds the delegate.
    /// </summary>
    public class AppCommandInfo
    {
        public string Name { get; set; }
        public string Group { get; set; }
        public string Summary { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the command is a race-control command.
        /// </summary>
        public bool RaceControl { get; set; }
    }
}
