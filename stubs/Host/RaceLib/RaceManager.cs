// Stand-in for the host program's RaceLib.RaceManager: the event's races, the selected race with
// its start countdown, and the laps made from lap-line crossings.
using Timing;

namespace RaceLib
{
    public class RaceManager
    {
        /// <summary>Crossings of the same pilot closer than this are one crossing.</summary>
        public static readonly TimeSpan DuplicateWindow = TimeSpan.FromMilliseconds(250);

        private readonly EventManager eventManager;
        private readonly DB.DatabaseFactory.EventData data;

        public event Action<Race> OnRaceStart;
        public event Action<Race> OnRaceEnd;
        public event Action<Race> OnRaceCreated;
        public event Action<Race> OnRaceChanged;
        public event Action<Race> OnRaceRemoved;

        /// <summary>How long the start countdown runs before a race goes live.</summary>
        public TimeSpan StartDelay { get; set; } = TimeSpan.FromSeconds(1);

        public TimingSystemManager TimingSystemManager { get; } = new TimingSystemManager();

        public Race CurrentRace { get; private set; }

        internal RaceManager(EventManager eventManager, DB.DatabaseFactory.EventData data)
        {
            this.eventManager = eventManager;
            this.data = data;
        }

        public IEnumerable<Race> Races
        {
            get { lock (data.Races) return data.Races.ToArray(); }
        }

        public bool RaceRunning => CurrentRace?.Running ?? false;
        public bool PreRaceStartDelay => CurrentRace is Race r && r.Start > DateTime.Now && !r.Ended;
        public bool CanRunRace => CurrentRace is Race r && r.Start == default && !r.Ended && r.Pilots.Any(p => p != null);
        public TimeSpan ElapsedTime => RaceRunning ? DateTime.Now - CurrentRace.Start : TimeSpan.Zero;

        public TimeSpan RemainingTime
        {
            get
            {
                // Once the selected race has ended, nothing of it remains.
                var left = CurrentRace?.Ended == true ? TimeSpan.Zero : eventManager.Event.RaceLength - ElapsedTime;
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }

        private IEnumerable<Race> InOrder => Races.Where(r => r.Valid).OrderBy(r => r.Round?.Order ?? 0).ThenBy(r => r.RaceOrder);

        public Race GetRaceByRaceId(Guid id) => Races.FirstOrDefault(r => r.ID == id);
        public IEnumerable<Race> GetRaces(Pilot pilot) => Races.Where(r => r.HasPilot(pilot));
        public Race[] GetRaces(Round round) => InOrder.Where(r => r.Round == round).ToArray();

        /// <summary>The race after the given one in running order.</summary>
        public Race GetNextRace(Race race) => InOrder.SkipWhile(r => r != race).Skip(1).FirstOrDefault();

        /// <summary>The race after the selected one (from the first race with fromStart or none selected), optionally only an unrun one.</summary>
        public Race GetNextRace(bool unfinishedOnly, bool fromStart)
        {
            var races = fromStart || CurrentRace == null ? InOrder : InOrder.SkipWhile(r => r != CurrentRace).Skip(1);
            return races.FirstOrDefault(r => !unfinishedOnly || !r.Ended);
        }

        public Race GetPrevRace() => CurrentRace == null ? null : InOrder.TakeWhile(r => r != CurrentRace).LastOrDefault();

        /// <summary>Selects the race; refused while another race is running or counting down.</summary>
        public bool SetRace(Race race)
        {
            if (race == null || !race.Valid) return false;
            if (race != CurrentRace && (RaceRunning || PreRaceStartDelay)) return false;
            CurrentRace = race;
            return true;
        }

        public void ClearRace() => CurrentRace = null;

        /// <summary>Starts the selected race's countdown; it goes live after StartDelay.</summary>
        public bool StartRace()
        {
            if (!CanRunRace) return false;
            CurrentRace.Start = DateTime.Now + StartDelay;
            eventManager.Save(CurrentRace);
            OnRaceStart?.Invoke(CurrentRace);
            return true;
        }

        public bool CancelRaceStart(bool failure)
        {
            if (!PreRaceStartDelay) return false;
            CurrentRace.Start = default;
            eventManager.Save(CurrentRace);
            return true;
        }

        /// <summary>Ends the running race, or cancels a start countdown.</summary>
        public bool EndRace()
        {
            if (PreRaceStartDelay) return CancelRaceStart(false);
            var race = CurrentRace;
            if (race == null || !race.Running) return false;
            race.End = DateTime.Now;
            eventManager.Save(race);
            OnRaceEnd?.Invoke(race);
            return true;
        }

        public Race AddRaceToRound(Round round)
        {
            var race = new Race { Round = round };
            lock (data.Races)
            {
                race.RaceNumber = data.Races.Where(r => r.Round == round).Select(r => r.RaceNumber).DefaultIfEmpty(0).Max() + 1;
                data.Races.Add(race);
            }
            eventManager.Save(race);
            OnRaceCreated?.Invoke(race);
            return race;
        }

        public void SetRacePilots(Race race, IEnumerable<Tuple<Pilot, Channel>> pilots, bool save)
        {
            lock (race.PilotChannels)
            {
                race.PilotChannels.Clear();
                race.PilotChannels.AddRange(pilots.Select(t => new RacePilotChannel { Pilot = t.Item1, Channel = t.Item2 }));
            }
            eventManager.Save(race);
            OnRaceChanged?.Invoke(race);
        }

        /// <summary>Marks the race deleted.</summary>
        public void RemoveRace(Race race, bool save)
        {
            race.Valid = false;
            if (race == CurrentRace) CurrentRace = null;
            eventManager.Save(race);
            foreach (var pilot in race.Pilots.Where(p => p != null)) eventManager.LapRecordManager.UpdatePilot(pilot);
            OnRaceRemoved?.Invoke(race);
        }

        /// <summary>Clears the race's laps and timing so it can be run again.</summary>
        public void ResetRace(Race race)
        {
            lock (race.Detections) race.Detections.Clear();
            lock (race.Laps) race.Laps.Clear();
            race.Start = default;
            race.End = default;
            eventManager.Save(race);
            foreach (var pilot in race.Pilots.Where(p => p != null)) eventManager.LapRecordManager.UpdatePilot(pilot);
            eventManager.ResultManager.Changed(race);
        }

        public void ResetRace() { if (CurrentRace != null) ResetRace(CurrentRace); }

        public void PrevRace() => SetRace(GetPrevRace());

        public void RemovePilotFromCurrentRace(Pilot pilot, bool save)
        {
            if (CurrentRace == null) return;
            lock (CurrentRace.PilotChannels) CurrentRace.PilotChannels.RemoveAll(pc => pc.Pilot == pilot);
            eventManager.Save(CurrentRace);
        }

        /// <summary>Takes the pilot out of the race; on a race already run, the pilot's crossings stop counting.</summary>
        public void RemovePilot(Race race, Pilot pilot, bool save)
        {
            lock (race.PilotChannels) race.PilotChannels.RemoveAll(pc => pc.Pilot == pilot);
            if (race.Started)
            {
                foreach (var d in DetectionsOf(race, pilot)) { d.Valid = false; d.ValidityType = Detection.ValidityTypes.ManualOverride; }
                MakeLaps(race, pilot);
            }
            eventManager.Save(race);
        }

        /// <summary>The first event channel free in the race.</summary>
        public Channel GetFreeChannel(Race race, object unused) => eventManager.Channels.FirstOrDefault(race.IsFrequencyFree);

        public bool AddPilot(Channel channel, Pilot pilot) => CurrentRace != null && SetPilot(CurrentRace, channel, pilot, true);

        /// <summary>Seats the pilot on the channel, which must be free in the race.</summary>
        public bool SetPilot(Race race, Channel channel, Pilot pilot, bool save)
        {
            lock (race.PilotChannels)
            {
                var other = race.PilotChannels.FirstOrDefault(pc => pc.Channel == channel);
                if (other != null && other.Pilot != pilot) return false;
                race.PilotChannels.RemoveAll(pc => pc.Pilot == pilot);
                race.PilotChannels.Add(new RacePilotChannel { Pilot = pilot, Channel = channel });
            }
            eventManager.Save(race);
            return true;
        }

        /// <summary>Adds lap-line crossings; one within DuplicateWindow of a valid crossing of the pilot is skipped.</summary>
        public IEnumerable<Detection> AddLapsToRace(Race race, Pilot pilot, DateTime[] times)
        {
            var created = new List<Detection>();
            foreach (var time in times)
            {
                if (DetectionsOf(race, pilot).Any(d => d.Valid && (d.Time - time).Duration() < DuplicateWindow)) continue;
                var detection = new Detection { Pilot = pilot, Time = time, TimingSystemType = TimingSystemType.Manual, ValidityType = Detection.ValidityTypes.ManualOverride };
                lock (race.Detections) race.Detections.Add(detection);
                created.Add(detection);
            }
            LapsChanged(race, pilot);
            return created;
        }

        public void SetDetectionValidity(Race race, Detection detection, bool valid, Detection.ValidityTypes validityType)
        {
            detection.Valid = valid;
            detection.ValidityType = validityType;
            LapsChanged(race, detection.Pilot);
        }

        public void RefreshPilotRecords(Race race, Pilot pilot) => eventManager.LapRecordManager.UpdatePilot(pilot);

        /// <summary>
        /// Invalidates the given crossings (as the marshall) and adds missed ones, each at an offset
        /// (1 to 600000 ms) from another crossing of the pilot. Everything is checked first.
        /// </summary>
        public bool ApplyLapCorrection(Guid raceId, Guid pilotId, IEnumerable<Guid> invalidate, IEnumerable<KeyValuePair<Guid, long>> add, out string error)
        {
            error = null;
            var race = GetRaceByRaceId(raceId);
            var pilot = race?.Pilots.FirstOrDefault(p => p != null && p.ID == pilotId);
            if (race == null || pilot == null) { error = "that pilot isn't in that race"; return false; }
            var mine = DetectionsOf(race, pilot);
            var drop = new List<Detection>();
            foreach (var id in invalidate)
            {
                var d = mine.FirstOrDefault(x => x.ID == id);
                if (d == null) { error = "detection " + id + " isn't one of the pilot's"; return false; }
                drop.Add(d);
            }
            var times = new List<DateTime>();
            foreach (var kv in add)
            {
                var anchor = mine.FirstOrDefault(x => x.ID == kv.Key);
                if (anchor == null) { error = "anchor " + kv.Key + " isn't one of the pilot's detections"; return false; }
                if (kv.Value < 1 || kv.Value > 600_000) { error = "offsetMs must be 1-600000"; return false; }
                times.Add(anchor.Time.AddMilliseconds(kv.Value));
            }
            foreach (var d in drop) { d.Valid = false; d.ValidityType = Detection.ValidityTypes.Marshall; }
            AddLapsToRace(race, pilot, times.ToArray());
            return true;
        }

        private static Detection[] DetectionsOf(Race race, Pilot pilot)
        {
            lock (race.Detections) return race.Detections.Where(d => d.Pilot == pilot).ToArray();
        }

        private void LapsChanged(Race race, Pilot pilot)
        {
            MakeLaps(race, pilot);
            eventManager.Save(race);
            eventManager.LapRecordManager.UpdatePilot(pilot);
            eventManager.ResultManager.Changed(race);
        }

        /// <summary>
        /// Rebuilds the pilot's laps from their valid lap-line crossings: the first ends lap 0 (the
        /// holeshot, from the race start), each later one the next lap. A crossing closer than the
        /// event's minimum lap time to the last one that ended a lap ends none.
        /// </summary>
        private void MakeLaps(Race race, Pilot pilot)
        {
            var crossings = DetectionsOf(race, pilot).Where(d => d.Valid && d.IsLapEnd).OrderBy(d => d.Time).ToArray();
            lock (race.Laps)
            {
                var old = race.Laps.Where(l => l.Pilot == pilot).ToList();
                race.Laps.RemoveAll(l => l.Pilot == pilot);
                DateTime start = race.Start != default ? race.Start : crossings.FirstOrDefault()?.Time ?? default;
                int number = 0;
                foreach (var d in crossings)
                {
                    if (number > 0 && d.Time - start < eventManager.Event.MinLapTime) continue;
                    d.LapNumber = number;
                    race.Laps.Add(new Lap
                    {
                        ID = old.FirstOrDefault(l => l.Detection == d)?.ID ?? Guid.NewGuid(),
                        Detection = d, Pilot = pilot, Number = number++, Start = start, End = d.Time,
                    });
                    start = d.Time;
                }
            }
        }

        private string Seconds(TimeSpan t, int decimals) => t.TotalSeconds.ToString("F" + decimals);

        /// <summary>Every lap of every race, one row each; row 0 is the header.</summary>
        public string[][] GetRawLaps(int decimals)
        {
            var rows = new List<string[]> { new[] { "Round", "Race", "Pilot", "Lap", "Start", "End", "Length", "Valid" } };
            foreach (var race in InOrder)
            {
                Lap[] laps;
                lock (race.Laps) laps = race.Laps.OrderBy(l => l.End).ToArray();
                rows.AddRange(laps.Select(l => new[]
                {
                    race.RoundNumber.ToString(), race.RaceName, l.Pilot?.Name, l.Number.ToString(),
                    l.Start.ToString("HH:mm:ss.fff"), l.End.ToString("HH:mm:ss.fff"), Seconds(l.Length, decimals), l.Detection.Valid.ToString()
                }));
            }
            return rows.ToArray();
        }

        /// <summary>Every finished race's results, one row per pilot; row 0 is the header.</summary>
        public string[][] GetRaceResultsText(Units units, int decimals)
        {
            var rows = new List<string[]> { new[] { "Round", "Race", "Position", "Pilot", "Laps", "Time", "Points", "DNF" } };
            foreach (var race in InOrder.Where(r => r.Ended))
            {
                rows.AddRange(eventManager.ResultManager.GetOrderedResults(race).Select(r => new[]
                {
                    race.RoundNumber.ToString(), race.RaceName, r.Position.ToString(), r.Pilot?.Name,
                    r.LapsFinished.ToString(), Seconds(r.Time, decimals), r.Points.ToString(), r.DNF.ToString()
                }));
            }
            return rows.ToArray();
        }
    }
}
