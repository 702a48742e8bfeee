/*
 * Builds the catalogue behind the commands API: a fixed list of sound names, the window's tab
 * names and descriptions of the stage formats, plus the handlers that turn requests into app
 * changes. ObsUpdate applies an optional OBS change and returns the resulting state.
 * RaceCommandList builds a fresh list of named commands on each call, each with a group, a summary
 * and an action. The actions hand off to App, RaceManager, Sounds, PlaySound, view changes and the
 * tab, scene and group helpers, so nothing runs until a command's action is invoked.
 */
using System.Text.Json;
using System.Web;
using Newtonsoft.Json;
using RaceLib;

namespace Melraren.Api;

public partial class RestApi : IDisposable
{
    /// <summary>
    /// The fixed names come first, then every Sound.SoundKey name except "None". Distinct keeps the
    /// first match ignoring case, so if an enum name repeats a fixed name in another case, the
    /// fixed spelling is the one kept.
    /// </summary>
    private static readonly string[] SoundNames = new[]
        {
            "announceRace", "announceResults", "hurryUp", "untilRaceStart", "timeRemaining", "raceOver", "flag",
            "custom1", "custom2", "custom3", "custom4", "custom5", "say", "stop"
        }
        .Concat(Enum.GetNames(typeof(Sound.SoundKey)).Where(n => n != "None"))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// This is a static field, not readonly, so a change made anywhere applies to every RestApi
    /// instance.
    /// </summary>
    public static TimeSpan UIThreadTimeout = TimeSpan.FromSeconds(15);

    /// <summary>The window's tabs, as the app/tab route text lists them.</summary>
    private static readonly string[] RaceTabs =
        { "Rounds", "Live", "Replay", "Lap Records", "Lap Count", "Points", "Channel List", "RSSI Analyser", "Photo Booth", "Patreons" };

    /// <summary>
    /// Each entry's Kind is the format's key. Uses lists the setting names that apply to that kind.
    /// The array reference is readonly, but its entries and their lists can still be changed.
    /// </summary>
    public static readonly StageFormatDto[] StageFormats = new[]
    {
        new StageFormatDto
        {
            Kind = "elimination",
            Name = "Double elimination",
            Description = "Winners and Losers brackets: a pilot is out after a second loss. Finals are a chase-the-ace series (first to N race wins) or a grand final. Single elimination is the same with no Losers bracket.",
            Uses = new List<string> { "eliminationType", "finalsFormat", "pilotsPerRace", "pilotsToAdvance", "aceWinsRequired" }
        },
        new StageFormatDto
        {
            Kind = "qualifier",
            Name = "Double elimination — top 4 advance",
            Description = "MultiGP-style double elimination that ends in a final ranking the top four (or top N with wider races) rather than one champion. 16 pilots at 4-up follows the MultiGP sheet exactly. Optional chase-the-ace final.",
            Uses = new List<string> { "pilotsPerRace", "pilotsToAdvance", "qualifierCta", "aceWinsRequired", "qualifierSeed" }
        },
        new StageFormatDto
        {
            Kind = "mainsprogression",
            Name = "Bracket progression",
            Description = "Brackets A, B, C…, each a top-4 double elimination (A = championship). Racing starts in the lowest bracket; its top finishers move up into the next bracket, seeded by original qualifying position, until Bracket A decides the champion.",
            Uses = new List<string> { "pilotsPerMain", "bumpUp", "pilotsPerRace", "pilotsToAdvance", "qualifierCta", "ctaMains", "aceWinsRequired", "qualifierSeed" }
        },
        new StageFormatDto
        {
            Kind = "ladder",
            Name = "Seeded ladder",
            Description = "Lowest seeds race first; the top finishers carry up into the next bout against the next seeds, and the top seed enters last.",
            Uses = new List<string> { "pilotsPerRace", "pilotsToAdvance" }
        },
        new StageFormatDto
        {
            Kind = "mains",
            Name = "Points brackets",
            Description = "Pilots are split into brackets A, B, C… by seed (or by hand) and every bracket races several rounds for points; best total wins, optionally dropping each pilot's worst rounds.",
            Uses = new List<string> { "mains", "rounds", "direction", "pointsTable", "dropWorst", "divisions", "mainsRosters" }
        },
    };

    // ===== OBS output =====
    private object ObsUpdate(ApiRequest r)
    {
        // The body may be missing, so every read goes through ?. and a null change leaves
        // everything as it was.
        var change = r.BodyAs<AppObsChange>();
        // The reconnect is requested before the active flag is set, so a request that asks for
        // both reconnects first and then switches output.
        if (change?.Reconnect == true) App.ObsReconnect();
        // The pattern only matches when Active has a value, so leaving the field out keeps OBS
        // output as it is rather than turning it off.
        if (change?.Active is { } active) App.ObsActive = active;
        // The reply is the state after the changes, not an echo of the request.
        return ObsState();
    }


    // ===== commands (buttons) =====

    private List<AppCommand> RaceCommandList()
    {
        var list = new List<AppCommand>();
        // None of the calls below passes raceControl, so every command in this list is created
        // with it false.
        void add(string name, string group, string summary, Action run, bool raceControl = false)
            => list.Add(new AppCommand(name, group, summary, run, raceControl));
        // Wraps App.SetView so each panel, timing and sound command only needs to name the fields
        // it changes in an AppViewChange.
        void view(AppViewChange change) => App.SetView(change);

        // The same helper serves both start commands; true is what makes CtaRace a chase-the-ace
        // start.
        add("StartRace", "Race", "Start the next race (after the countdown). Ignored unless the next race is loaded.", () => StartRaceFromCommand(false));
        add("CtaRace", "Race", "Start the next race as a chase-the-ace rematch: it ends on the first finisher instead of after the race time.", () => StartRaceFromCommand(true));
        add("Hold", "Race", "Stop the race timer.", () => App.StopRace());
        add("EmergencyStop", "Race", "Emergency stop.", () => App.EmergencyStop());
        add("ClearRace", "Race", "Clear the current race.", () => App.ClearRace());
        add("Resume", "Race", "Resume a held race; hold resets its time.", () => App.ResumeRace());
        add("ResetRace", "Race", "Reset the current race to its initial state.", () => RaceManager.ResetRace());
        add("NextRace", "Race", "Load the next race.", () => App.NextRace());
        add("NextButton", "Race", "Same as NextRace (the race control button).", () => App.NextButton());
        add("PreviousRace", "Race", "Load the previous race.", () => RaceManager.PrevRace());
        add("VideoTest", "Race", "A video-check pass (per the current settings).", () => App.VideoCheck());
        // Goes through the "flag" sound name, which is one of the fixed entries in SoundNames.
        add("FinishRace", "Race", "Flag the race: finish protection then the countdown.", () => PlaySound("flag"));

        add("ShowPilotList", "Panels", "Show the pilot list.", () => view(new AppViewChange { PilotListVisible = true }));
        add("HidePilotList", "Panels", "Hide the pilot list.", () => view(new AppViewChange { PilotListVisible = false }));
        add("ReversePilotList", "Panels", "Reverse the pilot list order.", () => view(new AppViewChange { PilotListVisible = !App.View.PilotListVisible }));
        // The toggles read App.View inside the lambda, so each run flips the value current at that
        // moment rather than when the list was built.
        add("WormToggle", "Panels", "Show or hide the lap worm.", () => view(new AppViewChange { WormVisible = !App.View.WormVisible }));
        // RemovePilotChannel passes ChannelVisibility 1 and AddPilotChannel passes -1.
        add("RemovePilotChannel", "Panels", "Remove the selected pilot's channel.", () => view(new AppViewChange { ChannelVisibility = 1 }));
        add("AddPilotChannel", "Panels", "Add the selected pilot's channel.", () => view(new AppViewChange { ChannelVisibility = -1 }));
        add("ShowVideoLaps", "Panels", "Show the video lap chart.", () => view(new AppViewChange { LapsVisible = true }));
        add("HideVideoLaps", "Panels", "Hide the video lap chart.", () => view(new AppViewChange { LapsVisible = false }));
        add("ReorderChannels", "Panels", "Reorder the video channels by current standings.", () => view(new AppViewChange { ReorderChannels = true }));
        add("Subtitles", "Panels", "Toggle announcement subtitles.", () => view(new AppViewChange { SubtitlesEnabled = !App.View.SubtitlesEnabled }));

        add("AutorunnerPause", "Timing", "Pause or resume the trigger time.", () => view(new AppViewChange { AutoRunnerPaused = !App.View.AutoRunnerPaused }));
        // Add and Remove share one field, with +10 and -10 seconds.
        add("AddAutorunnerTime", "Timing", "Add 10 seconds to the trigger time.", () => view(new AppViewChange { AutoRunnerAddSeconds = 10 }));
        add("RemoveAutorunnerTime", "Timing", "Subtract 10 seconds from the trigger time.", () => view(new AppViewChange { AutoRunnerAddSeconds = -10 }));

        add("RaceInfo", "Announcements", "Announce the race information (pilot/channel list).", () => PlaySound("announceRace"));
        add("Results", "Announcements", "Announce the results or standings.", () => PlaySound("announceResults"));
        add("AnnounceHurryUp", "Announcements", "Announce the caution time left.", () => PlaySound("hurryUp"));
        add("AnnounceUntilRaceStart", "Announcements", "Announce the time until the race starts.", () => PlaySound("untilRaceStart"));
        add("AnnounceTimeRemaining", "Announcements", "Announce the time remaining.", () => PlaySound("timeRemaining"));
        add("AnnounceRaceOver", "Announcements", "Announce the race is over.", () => PlaySound("raceOver"));
        add("StopVoice", "Announcements", "Stop the announcement audio.", () => Sounds.StopSound());

        add("MuteText-ToSpeech", "Sound", "Mute the text-to-speech announcements.", () => view(new AppViewChange { MuteTts = true }));
        add("UnmuteText-ToSpeech", "Sound", "Unmute the text-to-speech announcements.", () => view(new AppViewChange { MuteTts = false }));
        add("MuteSounds", "Sound", "Mute the sound file announcements.", () => view(new AppViewChange { MuteWav = true }));
        add("UnmuteSounds", "Sound", "Unmute the sound file announcements.", () => view(new AppViewChange { MuteWav = false }));

        add("DeActivateOBS", "OBS", "Switch output to OBS off.", () => App.ObsActive = false);
        add("ActivateOBS", "OBS", "Switch output to OBS on.", () => App.ObsActive = true);
        add("ReconnectOBS", "OBS", "Reconnect to OBS.", () => App.ObsReconnect());

        // Command names keep the tab text as it is, spaces included: the tab "Lap Records" becomes
        // the command "ShowLap Records".
        for (var i = 0; i < RaceTabs.Length; i++)
        {
            // The tab is copied into a loop-local variable because a for-loop index is shared
            // across iterations. Without the copy, every lambda would see the final index when it
            // ran.
            var tab = RaceTabs[i];
            add("Show" + tab, "Tabs", "Switch to the " + tab + " page.", () => ShowTab(tab));
        }
        // A foreach variable is fresh on each pass, so each lambda captures its own scene text;
        // "Start Gate" and "Start Gate." are separate entries.
        foreach (var s in new[] { "Track", "Start Gate", "Start Gate Gaze", "Track White", "Start Gate.", "Presentation 1", "Presentation 2" })
        {
            add("ShowScene-" + Slug(s), "Scenes", "Show the " + s + " scene.", () => ShowScene(s));
        }
        foreach (var group in RaceLib.LapCorrection.Groups)
        {
            // The lambda captures the copy g, while the command name is built from group. Both
            // hold the same value on each pass.
            var g = group;
            add("ToggleCrashedOut" + group, "Groups", "Mark group " + group + " as crashed out (or back to racing).", () => ToggleCrashedOut(g));
        }
        // The range runs from 1 up to and including NrOfSounds, so a count of 0 adds no PlaySound
        // commands. With a count of 3 it adds PlaySound1 through PlaySound3.
        for (var i = 1; i <= App.Sounds.NrOfSounds; i++)
        {
            // The sound name is built once per pass and captured, so PlaySound2 always plays
            // "custom2" however the loop ends.
            var c = "custom" + i;
            add("PlaySound" + i, "Sound", "Play announcement sound " + i + ".", () => PlaySound(c));
        }
        return list;
    }
}
