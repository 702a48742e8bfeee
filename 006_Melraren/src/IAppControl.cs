/*
 * Control surface over the running application. It covers tabs, scenes and views, race flow
 * commands, replays, OBS connection and actions, settings, commands, event switching and sounds.
 * IRaceControl separately exposes a single race start that reports success as a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RaceLib;
using Race = RaceLib.Race;


namespace Melraren
{
    public interface IAppControl {
	IEnumerable<AppTabInfo> Tabs { get; }
	string CurrentTab { get; }
	void ShowTab(string tab);
	IEnumerable<string> Scenes { get; }
	string CurrentScene { get; }
	void ShowLive();
	void ShowScene(string scene);
	void ShowCommentators();
	AppView View { get; }
	void SetView(AppViewChange change);
	IEnumerable<string> Buttons { get; }
	/// <summary>
	/// Unlike IRaceControl.StartRace, this returns nothing, so callers get no success flag.
	/// </summary>
	void StartRaceWithVideoCheck();
	void StopRace();
	void EmergencyStop();
	void ClearRace();
	void ResumeRace();
	void StartStopNext();
	void NextRace();
	void NextUnfinishedRace();
	void PreviousRace();
	/// <summary>
	/// Clears the selected race's laps and results, without asking first.
	/// </summary>
	void ResetRace();
	void NextButton();
	void VideoCheck();
	bool HasReplay(Race race);
	void ShowReplay(Race race);
	void ToggleCrashedOut(int channelGroup);
	DateTime? NextRaceStartTime { get; }
	bool ObsEnabled { get; }
	bool ObsConnected { get; }
	bool ObsAvailable { get; }
	/// <summary>
	/// ObsActive is the only settable OBS property here; the others are read-only.
	/// </summary>
	bool ObsActive { get; set; }
	IEnumerable<string> ObsTriggers { get; }
	void ObsReconnect();
	/// <summary>
	/// Asynchronous; returns the names of whatever kind of OBS item the what argument selects.
	/// </summary>
	Task<string[]> ObsList(string what);
	void ObsSetScene(string scene);
	void ObsTrigger(string trigger);
	void ObsHotkey(string name);
	void ObsSourceFilter(string source, string filter, bool enabled);
	AppObsConfig GetObsConfig();
	void SetObsConfig(AppObsConfig config);
	IEnumerable<AppSettingsGroup> SettingsGroups { get; }
	IEnumerable<AppCommand> Commands { get; }
	void OpenEvent(Guid eventId);
	void BackToEventSelector();
	void Restart();
	Sound.SoundManager Sounds { get; }
    }

    public interface IRaceControl
    {
	bool StartRace();
    }
}
