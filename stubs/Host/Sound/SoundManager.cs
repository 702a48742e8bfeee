// Stand-in for the host program's announcer (Sound namespace). There is no audio device: each
// call writes the line it would speak, or the sound it would play, to the Sound log.
using RaceLib;
using Tools;

namespace Sound
{
    public enum SoundKey { None, Flag, EmergencyStop, Custom1, Custom2, Custom3, Custom4, Custom5 }

    public class SoundManager
    {
        private readonly EventManager eventManager;

        /// <summary>How many custom sounds there are (Custom1, Custom2, ...).</summary>
        public int NrOfSounds => Enum.GetNames(typeof(SoundKey)).Count(n => n.StartsWith("Custom"));

        public bool MuteTTS { get; set; }
        public bool MuteWAV { get; set; }

        /// <summary>The line or sound in progress; null when quiet.</summary>
        public string Playing { get; private set; }

        public SoundManager(EventManager eventManager) { this.eventManager = eventManager; }

        private void Speak(string text)
        {
            if (MuteTTS) { Logger.Sound.Log(this, "muted speech: " + text); return; }
            Playing = text;
            Logger.Sound.Log(this, "say: " + text);
        }

        public void PlaySound(SoundKey key)
        {
            if (MuteWAV) { Logger.Sound.Log(this, "muted sound: " + key); return; }
            Playing = key.ToString();
            Logger.Sound.Log(this, "play: " + key);
        }

        public void StopSound()
        {
            if (Playing != null) Logger.Sound.Log(this, "stop: " + Playing);
            Playing = null;
        }

        /// <summary>The race's line-up, pilot by pilot with their channels.</summary>
        public void AnnounceRace(Race race, bool includeChannels)
        {
            if (race == null) { Speak("No race is selected"); return; }
            var seats = race.PilotChannelsSafe.Where(pc => pc.Pilot != null)
                .Select(pc => pc.Pilot.Name + (includeChannels && pc.Channel != null ? " on " + pc.Channel.GetBandChannelText() : ""));
            Speak(race.RaceName + ": " + string.Join(", ", seats));
        }

        public void AnnounceResults(Race race)
        {
            if (race == null) { Speak("No race is selected"); return; }
            var results = eventManager.ResultManager.GetOrderedResults(race).Where(r => r.Pilot != null)
                .Select(r => Ordinal(r.Position) + " " + r.Pilot.Name);
            Speak(race.RaceName + " results: " + string.Join(", ", results));
        }

        public void HurryUpEveryone() => Speak("Hurry up everyone, the race is about to start");

        public void TimeRemaining(Race race, TimeSpan remaining) =>
            Speak(Duration(remaining) + " remaining" + (race != null ? " in " + race.RaceName : ""));

        public void RaceOver() => Speak("The race is over");

        public void PlayTimeUntilNextRace(TimeSpan until) =>
            Speak(until > TimeSpan.Zero ? "The next race starts in " + Duration(until) : "The next race is due to start now");

        public void SponsorRead(string text, TimeSpan limit) => Speak(text);

        private static string Duration(TimeSpan t)
        {
            int minutes = (int)t.TotalMinutes, seconds = t.Seconds;
            var parts = new List<string>();
            if (minutes > 0) parts.Add(minutes + (minutes == 1 ? " minute" : " minutes"));
            if (seconds > 0 || minutes == 0) parts.Add(seconds + (seconds == 1 ? " second" : " seconds"));
            return string.Join(" ", parts);
        }

        private static string Ordinal(int n) => n + (n % 100 is 11 or 12 or 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" });
    }
}
