// Stand-in for the host program's RaceLib database access: DatabaseFactory.Open hands out an
// IDatabase over the store that the host program set up with Init (see DB/DatabaseFactory.cs).
namespace RaceLib
{
    public interface IDatabase : IDisposable
    {
        IEnumerable<T> All<T>();
        void Update<T>(T item);
        IEnumerable<SimpleEvent> GetSimpleEvents();
        /// <summary>Adds the record, or saves it when it is already there.</summary>
        void Upsert<T>(T item);
        /// <summary>The record with that ID; null when there is none.</summary>
        T GetObject<T>(Guid id);
        void Delete<T>(IEnumerable<T> items);
    }

    public static class DatabaseFactory
    {
        private static DB.DatabaseFactory factory;

        public static DB.DatabaseFactory Factory => factory ?? throw new InvalidOperationException("the database is not set up: call DatabaseFactory.Init first");

        public static void Init(DB.DatabaseFactory databaseFactory) => factory = databaseFactory;

        /// <summary>Guid.Empty opens the records shared by all events (the pilot database and the event list).</summary>
        public static IDatabase Open(Guid eventId) => Factory.Open(eventId);

        /// <summary>The records shared by all events.</summary>
        public static IDatabase Open() => Open(Guid.Empty);
    }
}
