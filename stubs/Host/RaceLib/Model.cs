// Stand-in for the host program's RaceLib data model: events, pilots, channels, rounds, stages,
// races with their detections and laps. Objects are persisted by the store in DB/.
using Newtonsoft.Json;
using Timing;

namespace RaceLib
{
    public enum EventTypes { None = -1, Practice, TimeTrial, Race, Elimination, Freestyle }

    public enum Brackets
    {
        None, Winners, Losers,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public enum Units { Metric, Imperial }

    public enum TimingSystemLocation { Holeshot, EndOfLap }

    public class BaseObject
    {
        public Guid ID { get; set; } = Guid.NewGuid();
        public DateTime Modified { get; set; } = DateTime.Now;
        public DateTime Creation { get; set; } = DateTime.Now;
    }

    public class Pilot : BaseObject
    {
        public string Name { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DiscordID { get; set; }
        public string Aircraft { get; set; }
        public string CatchPhrase { get; set; }
        public string VelocidroneUID { get; set; }
        public bool PracticePilot { get; set; }
        public int ExternalID { get; set; }

        public override string ToString() => Name;
    }

    public class PilotChannel
    {
        public Pilot Pilot { get; set; }
        public Channel Channel { get; set; }
    }

    public class RacePilotChannel : PilotChannel { }

    public class Event : BaseObject
    {
        public string Name { get; set; }
        public EventTypes EventType { get; set; } = EventTypes.Race;
        public DateTime Start { get; set; } = DateTime.Now;
        public int Laps { get; set; } = 4;
        public int PBLaps { get; set; } = 3;
        public TimeSpan RaceLength { get; set; } = TimeSpan.FromMinutes(2.5);
        public TimeSpan MinLapTime { get; set; } = TimeSpan.FromSeconds(5);
        public int PackLimit { get; set; }
        public bool RulesLocked { get; set; }
        public bool Enabled { get; set; } = true;
        public TimingSystemLocation PrimaryTimingSystemLocation { get; set; } = TimingSystemLocation.EndOfLap;
        public Channel[] Channels { get; set; } = Channel.AllChannels.Where(c => c.Band == Band.Raceband).ToArray();
        public List<PilotChannel> PilotChannels { get; set; } = new List<PilotChannel>();
        public List<Round> Rounds { get; set; } = new List<Round>();
        public Club Club { get; set; }
        public int ExternalID { get; set; }
        public bool SyncWithMultiGP { get; set; }
        /// <summary>A Global Qualifier event.</summary>
        public bool IsGQ { get; set; }

        public IEnumerable<Pilot> Pilots => PilotChannels.Select(pc => pc.Pilot);
    }

    public class Club : BaseObject
    {
        public string Name { get; set; }
    }

    /// <summary>A supporter shown in the host, with a thumbnail.</summary>
    public class Patreon : BaseObject
    {
        public string Name { get; set; }
        public string ThumbURL { get; set; }
        public string ThumbFilename { get; set; }
    }

    public class Sponsor : BaseObject
    {
        public string Name { get; set; }
        /// <summary>The sponsor's image file.</summary>
        public string Filename { get; set; }
    }

    /// <summary>An event as the event list shows it.</summary>
    public class SimpleEvent
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public DateTime Start { get; set; }
        public bool Enabled { get; set; }
        public bool IsGQ { get; set; }
        public int PilotsRegistered { get; set; }
    }

    public class Stage : BaseObject
    {
        public string Name { get; set; }
        public int Order { get; set; }
    }

    public class Round : BaseObject
    {
        public string Name { get; set; }
        public int RoundNumber { get; set; }
        public int Order { get; set; }
        public EventTypes EventType { get; set; }
        public bool Valid { get; set; } = true;
        public Stage Stage { get; set; }
        public int ExternalID { get; set; }

        public override string ToString() => string.IsNullOrEmpty(Name) ? "Round " + RoundNumber : Name;
    }

    public class Detection : BaseObject
    {
        public enum ValidityTypes { Auto, ManualOverride, Marshall }

        public Pilot Pilot { get; set; }
        public DateTime Time { get; set; }
        public bool Valid { get; set; } = true;
        public ValidityTypes ValidityType { get; set; }
        public bool IsLapEnd { get; set; } = true;
        public int TimingSystemIndex { get; set; }
        public TimingSystemType TimingSystemType { get; set; }
        public int LapNumber { get; set; }
        public int Peak { get; set; }
    }

    public class Lap : BaseObject
    {
        public Detection Detection { get; set; }
        public Pilot Pilot { get; set; }
        public int Number { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        public TimeSpan Length => End - Start;
    }

    public class Race : BaseObject
    {
        public Round Round { get; set; }
        public int RaceNumber { get; set; }
        public bool Valid { get; set; } = true;
        /// <summary>When the race went (or goes, after its start countdown) live; default while unstarted.</summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int TargetLaps { get; set; }
        public Brackets Bracket { get; set; }
        public int ExternalID { get; set; }
        public List<RacePilotChannel> PilotChannels { get; set; } = new List<RacePilotChannel>();
        public List<Detection> Detections { get; set; } = new List<Detection>();
        public List<Lap> Laps { get; set; } = new List<Lap>();
        public List<DateTime> Flags { get; set; } = new List<DateTime>();

        public bool Started => Start != default && Start <= DateTime.Now;
        public bool Ended => End != default;
        public bool Running => Started && !Ended;
        public EventTypes Type => Round?.EventType ?? EventTypes.Race;
        public int RoundNumber => Round?.RoundNumber ?? 0;
        public int RaceOrder => RaceNumber;
        public string RaceName => "Race " + RoundNumber + "-" + RaceNumber;

        public IEnumerable<RacePilotChannel> PilotChannelsSafe
        {
            get { lock (PilotChannels) return PilotChannels.ToArray(); }
        }

        public IEnumerable<Pilot> Pilots => PilotChannelsSafe.Select(pc => pc.Pilot);

        public bool HasPilot(Pilot pilot) => PilotChannelsSafe.Any(pc => pc.Pilot == pilot);

        public Channel GetChannel(Pilot pilot) => PilotChannelsSafe.FirstOrDefault(pc => pc.Pilot == pilot)?.Channel;

        public Pilot GetPilot(Channel channel) => PilotChannelsSafe.FirstOrDefault(pc => pc.Channel == channel)?.Pilot;

        public bool IsFrequencyFree(Channel channel) =>
            !PilotChannelsSafe.Any(pc => pc.Channel != null && (pc.Channel == channel || pc.Channel.InterferesWith(channel)));

        /// <summary>The best time over 'laps' consecutive valid laps (the holeshot, lap 0, not counted); MaxValue when there is no such run.</summary>
        public TimeSpan GetBestLapsTime(Pilot pilot, int laps)
        {
            TimeSpan[] lengths;
            lock (Laps) lengths = Laps.Where(l => l.Pilot == pilot && l.Number > 0 && l.Detection.Valid).OrderBy(l => l.End).Select(l => l.Length).ToArray();
            TimeSpan best = TimeSpan.MaxValue;
            for (int i = 0; laps > 0 && i + laps <= lengths.Length; i++)
            {
                TimeSpan sum = TimeSpan.Zero;
                for (int j = i; j < i + laps; j++) sum += lengths[j];
                if (sum < best) best = sum;
            }
            return best;
        }

        public override string ToString() => RaceName;
    }

    public class Result
    {
        public Pilot Pilot { get; set; }
        public int Position { get; set; }
        public int Points { get; set; }
        public int LapsFinished { get; set; }
        public TimeSpan Time { get; set; }
        public bool DNF { get; set; }
    }

    /// <summary>Lap-correction groups, as the dead command list in RestApi.8.cs names them.</summary>
    public static class LapCorrection
    {
        public static IEnumerable<int> Groups => Enumerable.Range(0, 8);
    }
}

namespace RaceLib.Game
{
    public class GameType
    {
        public string Name { get; set; }
    }
}
