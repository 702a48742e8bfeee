// Stand-in for the host program's database: JSON files under a data directory. Pilots (and any
// other shared record type) are one file per type in the data directory; each event is a folder
// under the event storage directory holding Event.json, the event with its rounds, stages and races.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RaceLib;

namespace DB
{
    public class DatabaseFactory
    {
        private readonly object sync = new object();
        private readonly Dictionary<Type, System.Collections.IList> tables = new Dictionary<Type, System.Collections.IList>();
        private readonly Dictionary<Guid, EventData> events = new Dictionary<Guid, EventData>();

        public DirectoryInfo Data { get; }
        public DirectoryInfo EventStorage { get; }

        public DatabaseFactory(DirectoryInfo data, string eventStorageDirectory)
        {
            Data = data;
            EventStorage = new DirectoryInfo(Path.Combine(data.FullName, eventStorageDirectory ?? "events"));
            Data.Create();
            EventStorage.Create();
        }

        public IDatabase Open(Guid eventId) => new Database(this, eventId);

        /// <summary>An event, its rounds, stages and races: what one event folder holds.</summary>
        public class EventData
        {
            public List<Stage> Stages { get; set; } = new List<Stage>();
            public Event Event { get; set; }
            public List<Race> Races { get; set; } = new List<Race>();
        }

        /// <summary>Reads the event from its folder, giving fresh objects; null when there is no such event.</summary>
        public EventData LoadEvent(Guid eventId)
        {
            lock (sync)
            {
                string file = EventFile(eventId);
                if (!File.Exists(file)) return null;
                var data = JsonConvert.DeserializeObject<EventData>(File.ReadAllText(file), EventSettings());
                events[eventId] = data;
                return data;
            }
        }

        internal EventData Loaded(Guid eventId)
        {
            lock (sync) return events.TryGetValue(eventId, out var data) ? data : LoadEvent(eventId);
        }

        internal void SaveEvent(EventData data)
        {
            lock (sync)
            {
                events[data.Event.ID] = data;
                Write(EventFile(data.Event.ID), JsonConvert.SerializeObject(data, EventSettings()));
            }
        }

        internal List<T> Table<T>()
        {
            lock (sync)
            {
                if (!tables.TryGetValue(typeof(T), out var table))
                {
                    string file = TableFile(typeof(T));
                    table = File.Exists(file)
                        ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(file), TableSettings)
                        : new List<T>();
                    tables[typeof(T)] = table;
                }
                return (List<T>)table;
            }
        }

        internal void SaveTable<T>()
        {
            lock (sync) Write(TableFile(typeof(T)), JsonConvert.SerializeObject(Table<T>(), TableSettings));
        }

        internal IEnumerable<SimpleEvent> SimpleEvents()
        {
            foreach (var dir in EventStorage.GetDirectories())
            {
                if (!Guid.TryParse(dir.Name, out Guid id)) continue;
                var ev = Loaded(id)?.Event;
                if (ev == null) continue;
                yield return new SimpleEvent { ID = ev.ID, Name = ev.Name, Start = ev.Start, Enabled = ev.Enabled, IsGQ = ev.IsGQ, PilotsRegistered = ev.PilotChannels.Count };
            }
        }

        private string EventFile(Guid eventId) => Path.Combine(EventStorage.FullName, eventId.ToString(), "Event.json");

        private string TableFile(Type type) => Path.Combine(Data.FullName, type.Name + "s.json");

        private static void Write(string file, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file + ".tmp", json);
            File.Move(file + ".tmp", file, true);
        }

        private static readonly JsonSerializerSettings TableSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            ContractResolver = new SettableOnly(),
            Converters = { new ChannelConverter() },
        };

        /// <summary>Within an event, rounds, stages, races and detections are written once and referred to; pilots and channels by ID.</summary>
        private JsonSerializerSettings EventSettings() => new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            ContractResolver = new SettableOnly(),
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            Converters = { new ChannelConverter(), new PilotConverter(this) },
        };

        /// <summary>Only properties that can be read back are written.</summary>
        private class SettableOnly : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization serialization)
            {
                var property = base.CreateProperty(member, serialization);
                if (!property.Writable) property.ShouldSerialize = _ => false;
                return property;
            }
        }

        private class ChannelConverter : JsonConverter<Channel>
        {
            public override void WriteJson(JsonWriter writer, Channel value, JsonSerializer serializer) => writer.WriteValue(value.ID);

            public override Channel ReadJson(JsonReader reader, Type objectType, Channel existing, bool hasExisting, JsonSerializer serializer) =>
                reader.Value == null ? null : Channel.Find(Guid.Parse(reader.Value.ToString()));
        }

        private class PilotConverter : JsonConverter<Pilot>
        {
            private readonly DatabaseFactory factory;

            public PilotConverter(DatabaseFactory factory) { this.factory = factory; }

            public override void WriteJson(JsonWriter writer, Pilot value, JsonSerializer serializer) => writer.WriteValue(value.ID);

            public override Pilot ReadJson(JsonReader reader, Type objectType, Pilot existing, bool hasExisting, JsonSerializer serializer)
            {
                if (reader.Value == null) return null;
                Guid id = Guid.Parse(reader.Value.ToString());
                return factory.Table<Pilot>().FirstOrDefault(p => p.ID == id);
            }
        }
    }

    /// <summary>
    /// One opened database: the records shared by every event, and the given event's own records.
    /// Writes go straight to disk.
    /// </summary>
    internal class Database : IDatabase
    {
        private static readonly Type[] eventTypes = { typeof(Event), typeof(Round), typeof(Stage), typeof(Race) };

        private readonly DatabaseFactory factory;
        private readonly Guid eventId;

        public Database(DatabaseFactory factory, Guid eventId)
        {
            this.factory = factory;
            this.eventId = eventId;
        }

        public IEnumerable<T> All<T>()
        {
            if (!eventTypes.Contains(typeof(T))) return factory.Table<T>().ToArray();
            var data = factory.Loaded(eventId);
            if (data == null) return new T[0];
            IEnumerable<object> all = typeof(T) == typeof(Event) ? new object[] { data.Event }
                : typeof(T) == typeof(Round) ? data.Event.Rounds
                : typeof(T) == typeof(Stage) ? data.Stages
                : data.Races;
            return all.Cast<T>().ToArray();
        }

        public void Update<T>(T item)
        {
            if (item is BaseObject baseObject) baseObject.Modified = DateTime.Now;
            if (!eventTypes.Contains(typeof(T)))
            {
                var table = factory.Table<T>();
                lock (table) if (!table.Contains(item)) table.Add(item);
                factory.SaveTable<T>();
                return;
            }
            // A new event gets its own folder; anything else is saved with the event it belongs to.
            var data = item is Event ev ? factory.Loaded(ev.ID) ?? new DatabaseFactory.EventData { Event = ev } : factory.Loaded(eventId);
            if (data == null) throw new InvalidOperationException("no event " + eventId + " to save into");
            factory.SaveEvent(data);
        }

        public void Upsert<T>(T item) => Update(item);

        public T GetObject<T>(Guid id) => All<T>().FirstOrDefault(x => x is BaseObject b && b.ID == id);

        /// <summary>Deletes records shared by all events (such as supporters), matched by ID.</summary>
        public void Delete<T>(IEnumerable<T> items)
        {
            var ids = items.OfType<BaseObject>().Select(b => b.ID).ToHashSet();
            var table = factory.Table<T>();
            lock (table) table.RemoveAll(x => x is BaseObject b && ids.Contains(b.ID));
            factory.SaveTable<T>();
        }

        public IEnumerable<SimpleEvent> GetSimpleEvents() => factory.SimpleEvents().ToArray();

        public void Dispose() { }
    }
}
