// Stand-in for the host program's RaceLib round, result and lap-record managers.
namespace RaceLib
{
    /// <summary>The event's rounds and the stages that group them.</summary>
    public class RoundManager
    {
        private readonly EventManager eventManager;
        private readonly DB.DatabaseFactory.EventData data;

        internal RoundManager(EventManager eventManager, DB.DatabaseFactory.EventData data)
        {
            this.eventManager = eventManager;
            this.data = data;
        }

        private List<Round> Rounds => eventManager.Event.Rounds;

        /// <summary>A new empty round after the last one, numbered after the last of its event type.</summary>
        public Round CreateEmptyRound(EventTypes type, object unused1, object unused2)
        {
            Round round;
            lock (Rounds)
            {
                int number = Rounds.Where(r => r.EventType == type).Select(r => r.RoundNumber).DefaultIfEmpty(0).Max() + 1;
                round = new Round { EventType = type, RoundNumber = number, Order = Rounds.Select(r => r.Order).DefaultIfEmpty(0).Max() + 1 };
                Rounds.Add(round);
            }
            eventManager.Save(round);
            return round;
        }

        /// <summary>Deletes the round with its races that haven't been run; finished races are kept.</summary>
        public void RemoveRound(Round round)
        {
            foreach (var race in eventManager.RaceManager.Races.Where(r => r.Round == round && r.Valid && !r.Started))
                eventManager.RaceManager.RemoveRace(race, false);
            round.Valid = false;
            eventManager.Save(round);
        }

        public void RenameRound(Round round, string name)
        {
            round.Name = name;
            eventManager.Save(round);
        }

        public IEnumerable<Stage> GetStages()
        {
            lock (data.Stages) return data.Stages.ToArray();
        }

        public Round GetLastRound()
        {
            lock (Rounds) return Rounds.Where(r => r.Valid).OrderBy(r => r.Order).LastOrDefault();
        }

        public bool IsEmpty(Round round) => eventManager.RaceManager.GetRaces(round).Length == 0;

        public void SetStage(Round round, Stage stage)
        {
            round.Stage = stage;
            eventManager.Save(round);
        }

        /// <summary>A new stage holding the round.</summary>
        public Stage CreateStage(IDatabase db, Round round, bool unused)
        {
            var stage = new Stage { Name = round.ToString(), Order = round.Order };
            lock (data.Stages) data.Stages.Add(stage);
            round.Stage = stage;
            db.Update(stage);
            return stage;
        }
    }

    /// <summary>Race results: the pilots who crossed the line, most laps first, then fastest.</summary>
    public class ResultManager
    {
        private readonly EventManager eventManager;

        public event Action<Race> RaceResultsChanged;

        internal ResultManager(EventManager eventManager) { this.eventManager = eventManager; }

        internal void Changed(Race race) => RaceResultsChanged?.Invoke(race);

        public IEnumerable<Result> GetOrderedResults(Race race)
        {
            int target = race.TargetLaps > 0 ? race.TargetLaps : eventManager.Event.Laps;
            Lap[] laps;
            lock (race.Laps) laps = race.Laps.Where(l => l.Detection.Valid).ToArray();
            var rows = race.Pilots.Where(p => p != null).Select(pilot =>
            {
                var counted = laps.Where(l => l.Pilot == pilot && l.Number > 0 && (target <= 0 || l.Number <= target)).OrderBy(l => l.End).ToArray();
                var any = laps.Where(l => l.Pilot == pilot).OrderBy(l => l.End).ToArray();
                if (any.Length == 0) return null;
                DateTime from = race.Start != default ? race.Start : any[0].Start;
                return new Result
                {
                    Pilot = pilot,
                    LapsFinished = counted.Length,
                    Time = (counted.Length > 0 ? counted.Last().End : any[0].End) - from,
                    DNF = race.Ended && counted.Length == 0,
                };
            }).Where(r => r != null).OrderByDescending(r => r.LapsFinished).ThenBy(r => r.Time).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Position = i + 1;
                rows[i].Points = rows.Count - i;
            }
            return rows;
        }
    }

    /// <summary>Each pilot's personal bests over the event: best lap and best run of the event's PB laps.</summary>
    public class LapRecordManager
    {
        private readonly EventManager eventManager;
        private readonly Dictionary<Pilot, TimeSpan[]> records = new Dictionary<Pilot, TimeSpan[]>();

        internal LapRecordManager(EventManager eventManager) { this.eventManager = eventManager; }

        private int PBLaps => Math.Max(1, eventManager.Event.PBLaps);

        /// <summary>Recomputes the pilot's records from every race.</summary>
        public void UpdatePilot(Pilot pilot)
        {
            var races = eventManager.RaceManager.Races.Where(r => r.Valid && r.HasPilot(pilot)).ToArray();
            TimeSpan Best(int laps) => races.Select(r => r.GetBestLapsTime(pilot, laps)).DefaultIfEmpty(TimeSpan.MaxValue).Min();
            lock (records) records[pilot] = new[] { Best(1), Best(PBLaps) };
        }

        /// <summary>One row per event pilot; row 0 is the header. A pilot without such a run shows an empty cell.</summary>
        public string[][] ExportPBs(int decimals)
        {
            var rows = new List<string[]> { new[] { "Pilot", "Best Lap", "Best " + PBLaps + " Laps" } };
            foreach (var pilot in eventManager.Event.Pilots.Where(p => p != null).OrderBy(p => p.Name))
            {
                TimeSpan[] best;
                lock (records) if (!records.TryGetValue(pilot, out best)) best = null;
                if (best == null) { UpdatePilot(pilot); lock (records) best = records[pilot]; }
                rows.Add(new[] { pilot.Name }.Concat(best.Select(t => t == TimeSpan.MaxValue ? "" : t.TotalSeconds.ToString("F" + decimals))).ToArray());
            }
            return rows.ToArray();
        }
    }
}
