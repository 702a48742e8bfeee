// Stand-in for the host program's RaceLib.EventManager: one event loaded from the store, its
// channels and pilots, and the managers that run its rounds, races, results and lap records.
namespace RaceLib
{
    /// <summary>A system outside the host that an event's races come from.</summary>
    public abstract class ExternalRaceProvider
    {
    }

    public class EventManager : IDisposable
    {
        private readonly DB.DatabaseFactory.EventData data;

        public Guid EventId { get; }
        public Event Event => data.Event;
        public Channel[] Channels => Event.Channels ?? new Channel[0];

        public RaceManager RaceManager { get; }
        public RoundManager RoundManager { get; }
        public ResultManager ResultManager { get; }
        public LapRecordManager LapRecordManager { get; }
        /// <summary>Other systems the event's races come from.</summary>
        public ExternalRaceProvider[] ExternalRaceProviders { get; set; } = new ExternalRaceProvider[0];

        public EventManager(Guid eventId)
        {
            EventId = eventId;
            data = DatabaseFactory.Factory.LoadEvent(eventId) ?? throw new ArgumentException("there is no event " + eventId);
            ResultManager = new ResultManager(this);
            LapRecordManager = new LapRecordManager(this);
            RoundManager = new RoundManager(this, data);
            RaceManager = new RaceManager(this, data);
        }

        /// <summary>Writes the object through to the event's store.</summary>
        internal void Save<T>(T item)
        {
            using (var db = DatabaseFactory.Open(EventId)) db.Update(item);
        }

        public Pilot GetPilot(Guid id) => Event.Pilots.FirstOrDefault(p => p != null && p.ID == id);

        /// <summary>The database's pilot of that name, or a new one in the database (not yet in the event).</summary>
        public Pilot GetCreatePilot(string name)
        {
            using (var db = DatabaseFactory.Open(EventId))
            {
                var pilot = db.All<Pilot>().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (pilot != null) return pilot;
                pilot = new Pilot { Name = name };
                db.Update(pilot);
                return pilot;
            }
        }

        /// <summary>Adds the pilot on the event channel that has the fewest pilots.</summary>
        public bool AddPilot(Pilot pilot) =>
            AddPilot(pilot, Channels.OrderBy(c => Event.PilotChannels.Count(pc => pc.Channel == c)).FirstOrDefault());

        public bool AddPilot(Pilot pilot, Channel channel)
        {
            if (pilot == null || GetPilot(pilot.ID) != null) return false;
            using (var db = DatabaseFactory.Open(EventId))
            {
                if (!db.All<Pilot>().Contains(pilot)) db.Update(pilot);
            }
            lock (Event.PilotChannels) Event.PilotChannels.Add(new PilotChannel { Pilot = pilot, Channel = channel });
            Save(Event);
            return true;
        }

        public bool RemovePilot(Pilot pilot)
        {
            int removed;
            lock (Event.PilotChannels) removed = Event.PilotChannels.RemoveAll(pc => pc.Pilot == pilot);
            if (removed > 0) Save(Event);
            return removed > 0;
        }

        public Channel GetChannel(Pilot pilot)
        {
            lock (Event.PilotChannels) return Event.PilotChannels.FirstOrDefault(pc => pc.Pilot == pilot)?.Channel;
        }

        public void SetPilotChannel(Pilot pilot, Channel channel)
        {
            var pc = Event.PilotChannels.FirstOrDefault(x => x.Pilot == pilot);
            if (pc == null) return;
            pc.Channel = channel;
            Save(Event);
        }

        /// <summary>Writes edited pilots back to the pilot database.</summary>
        public void RefreshPilots(IEnumerable<Pilot> pilots)
        {
            foreach (var pilot in pilots) Save(pilot);
        }

        /// <summary>The event's channels that share the group-th distinct frequency (zero-based); empty past the last.</summary>
        public Channel[] GetChannelGroup(int group) =>
            Channels.GroupBy(c => c.Frequency).Skip(group).FirstOrDefault()?.ToArray() ?? new Channel[0];

        /// <summary>Records a flag in the current race.</summary>
        public void AddFlag()
        {
            var race = RaceManager.CurrentRace;
            if (race == null) return;
            lock (race.Flags) race.Flags.Add(DateTime.Now);
            Save(race);
        }

        public void SetEventType(EventTypes type, Game.GameType gameType) { Event.EventType = type; Save(Event); }
        public void SetEventName(string name) { Event.Name = name; Save(Event); }
        public void SetPBLaps(int laps) { Event.PBLaps = laps; Save(Event); }
        public void SetRaceLength(int seconds) { Event.RaceLength = TimeSpan.FromSeconds(seconds); Save(Event); }
        public void SetEventLaps(int laps) { Event.Laps = laps; Save(Event); }

        public void Dispose() { }
    }
}
