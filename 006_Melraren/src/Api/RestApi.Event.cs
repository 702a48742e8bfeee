using RaceLib;
using RaceLib.Game;
using Timing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace Melraren.Api
{
	public partial class RestApi : IDisposable
	{
		/// <summary>
		/// Rename the event, switch its type, or set its laps / PB laps / race length,
		/// minimum lap time, pack limit and start.
		/// </summary>
		private object PatchEvent(ApiRequest r)
		{
			var body = r.BodyAs<EventPatchRequest>();
			var ev = eventManager.Event;
			EventTypes? eventType = null;
			// Only laps, PB laps and race length are blocked by a rules lock; name, type, minimum
			// lap time, pack limit and start can still change on a locked event.
			if (body.Laps != null || body.PbLaps != null || body.RaceLengthSeconds != null)
			{
				if (ev.RulesLocked)
				{
					throw ApiException.Conflict("the event's rules are locked");
				}
			}
			if (body.Laps != null && (body.Laps.Value < 0 || body.Laps.Value > 1000))
			{
				throw ApiException.BadRequest("laps must be 0-1000");
			}
			if (body.PbLaps != null && (body.PbLaps.Value < 1 || body.PbLaps.Value > 100))
			{
				throw ApiException.BadRequest("pbLaps must be 1-100");
			}
			if (body.RaceLengthSeconds != null && (body.RaceLengthSeconds.Value < 0 || body.RaceLengthSeconds.Value > 86400))
			{
				throw ApiException.BadRequest("raceLengthSeconds must be 0-86400");
			}
			if (body.Name != null && body.Name.Trim().Length == 0)
			{
				throw ApiException.BadRequest("name can't be empty");
			}
			if (body.MinLapTimeSeconds != null && (body.MinLapTimeSeconds.Value < 0 || body.MinLapTimeSeconds.Value > 3600))
			{
				throw ApiException.BadRequest("minLapTimeSeconds must be 0-3600");
			}
			if (body.PackLimit != null && (body.PackLimit.Value < 0 || body.PackLimit.Value > 1000))
			{
				throw ApiException.BadRequest("packLimit must be 0-1000");
			}
			// Every check and parse runs before anything is written, so a rejected request leaves
			// the event unchanged.
			if (body.EventType != null)
			{
				eventType = ParseEventType(body.EventType, ev.EventType);
			}
			// An event type equal to the current one is skipped, so SetEventType runs only on a
			// real change.
			if (eventType != null && eventType.Value != ev.EventType)
			{
				eventManager.SetEventType(eventType.Value, (GameType)null);
			}
			if (body.MinLapTimeSeconds != null || body.PackLimit != null || body.Start != null)
			{
				// Minimum lap time, pack limit and start are written straight to the event and
				// saved in one update, only when at least one of them is sent.
				using (IDatabase db = DatabaseFactory.Open(eventManager.EventId))
				{
					if (body.MinLapTimeSeconds != null)
					{
						ev.MinLapTime = TimeSpan.FromSeconds((double)body.MinLapTimeSeconds.Value);
					}
					if (body.PackLimit != null)
					{
						ev.PackLimit = body.PackLimit.Value;
					}
					if (body.Start != null)
					{
						ev.Start = body.Start.Value;
					}
					db.Update(ev);
				}
			}
			if (body.Name != null)
			{
				eventManager.SetEventName(body.Name.Trim());
			}
			if (body.PbLaps != null)
			{
				eventManager.SetPBLaps(body.PbLaps.Value);
			}
			if (body.RaceLengthSeconds != null)
			{
				eventManager.SetRaceLength(body.RaceLengthSeconds.Value);
			}
			if (body.Laps != null)
			{
				eventManager.SetEventLaps(body.Laps.Value);
			}
			Log("event changed");
			return ToDto(ev);
		}

		/// <summary>
		/// Create a pilot and join it to the event.
		/// </summary>
		private object CreatePilot(ApiRequest r)
		{
			var body = r.BodyAs<PilotCreateRequest>();
			if (string.IsNullOrWhiteSpace(body.Name))
			{
				throw ApiException.BadRequest("name is required");
			}
			string name = body.Name.Trim();
			// Names are compared after trimming and without case, so "Ace" and " ace " clash.
			if (eventManager.Event.Pilots.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
			{
				throw ApiException.Conflict("a pilot named '" + name + "' is already in the event");
			}
			// An externalId of 0 is never checked for duplicates, so any number of pilots may
			// share it.
			if (body.ExternalId != null && body.ExternalId != 0 && eventManager.Event.Pilots.Any(p => p.ExternalID == body.ExternalId))
			{
				throw ApiException.Conflict("a pilot with externalId " + body.ExternalId + " is already in the event");
			}
			// The channel is resolved before the pilot is created, so a bad channel reference
			// fails before GetCreatePilot runs.
			Channel channel = ChannelRef(body.Channel);
			var pilot = eventManager.GetCreatePilot(name);
			if (body.FirstName != null)
			{
				pilot.FirstName = body.FirstName;
			}
			if (body.LastName != null)
			{
				pilot.LastName = body.LastName;
			}
			if (body.ExternalId != null)
			{
				pilot.ExternalID = body.ExternalId.Value;
			}
			bool added = channel != null ? eventManager.AddPilot(pilot, channel) : eventManager.AddPilot(pilot);
			if (!added)
			{
				throw ApiException.Conflict("the pilot is already in the event");
			}
			// The database update runs only when an externalId was sent.
			if (body.ExternalId != null)
			{
				using (var db = DatabaseFactory.Open(eventManager.EventId))
				{
					db.Update(pilot);
				}
			}
			Log("pilot added " + name);
			return ToDto(pilot);
		}

		/// <summary>
		/// Rename a pilot or change the channel they use.
		/// </summary>
		private object PatchPilot(ApiRequest r)
		{
			var pilot = PilotRef(r.Param("pilotId"), false);
			var body = r.BodyAs<PilotPatchRequest>();
			// The channel is resolved and the externalId checked before any field is set, so a
			// refused request leaves the pilot as it was.
			Channel channel = ChannelRef(body.Channel);
			if (body.ExternalId != null && body.ExternalId.Value != 0 && eventManager.Event.Pilots.Any(p => p != pilot && p.ExternalID == body.ExternalId.Value))
			{
				throw ApiException.Conflict("another pilot has externalId " + body.ExternalId.Value);
			}
			if (body.Name != null)
			{
				string name = body.Name.Trim();
				if (name.Length == 0)
				{
					throw ApiException.BadRequest("name can't be empty");
				}
				// The pilot being renamed is left out of the check, so a change in case alone,
				// such as "ace" to "Ace", is allowed.
				if (eventManager.Event.Pilots.Any(p => p != pilot && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
				{
					throw ApiException.Conflict("another pilot is already named '" + name + "'");
				}
				pilot.Name = name;
			}
			if (body.FirstName != null)
			{
				pilot.FirstName = body.FirstName;
			}
			if (body.LastName != null)
			{
				pilot.LastName = body.LastName;
			}
			if (body.DiscordId != null)
			{
				pilot.DiscordID = body.DiscordId;
			}
			if (body.Aircraft != null)
			{
				pilot.Aircraft = body.Aircraft;
			}
			if (body.CatchPhrase != null)
			{
				pilot.CatchPhrase = body.CatchPhrase;
			}
			if (body.PracticePilot != null)
			{
				pilot.PracticePilot = body.PracticePilot.Value;
			}
			if (body.VelocidroneUid != null)
			{
				pilot.VelocidroneUID = body.VelocidroneUid;
			}
			if (body.ExternalId != null)
			{
				pilot.ExternalID = body.ExternalId.Value;
			}
			// The pilot is saved and refreshed before the channel change, so SetPilotChannel sees
			// the updated pilot.
			using (var db = DatabaseFactory.Open(eventManager.EventId))
			{
				db.Update(pilot);
			}
			eventManager.RefreshPilots(new[] { pilot });
			if (channel != null)
			{
				eventManager.SetPilotChannel(pilot, channel);
			}
			Log("pilot changed " + pilot.Name);
			return ToDto(pilot);
		}

		/// <summary>
		/// Remove a pilot from the event.
		/// </summary>
		private object DeletePilot(ApiRequest r)
		{
			var pilot = PilotRef(r.Param("pilotId"), false);
			var current = RaceManager.CurrentRace;
			// Removal is blocked both while the race runs and during the pre-start delay.
			if (current != null && current.HasPilot(pilot) && (current.Running || RaceManager.PreRaceStartDelay))
			{
				throw ApiException.Conflict("the pilot is in the running race");
			}
			if (!eventManager.RemovePilot(pilot))
			{
				throw ApiException.NotFound("pilot in the event");
			}
			Log("pilot removed " + pilot.Name);
			return new OkDto { Message = pilot.Name + " removed from the event" };
		}

		/// <summary>
		/// Create an empty round of the given event type.
		/// </summary>
		private object CreateRound(ApiRequest r)
		{
			var body = r.BodyAs<RoundCreateRequest>();
			EventTypes type = ParseEventType(body.EventType, eventManager.Event.EventType);
			// Round externalIds are unique except for 0, which may repeat.
			if (body.ExternalId != null && body.ExternalId != 0 && Rounds().Any(x => x.ExternalID == body.ExternalId))
			{
				throw ApiException.Conflict("a round with externalId " + body.ExternalId + " already exists");
			}
			var round = eventManager.RoundManager.CreateEmptyRound(type, null, null);
			ApplyRound(round, body.Name, body.ExternalId);
			Log("round added " + round);
			return ToDto(round);
		}

		private object PatchRound(ApiRequest r)
		{
			var round = RoundRef(r);
			var body = r.BodyAs<RoundPatchRequest>();
			if (body.ExternalId != null && body.ExternalId != 0 && Rounds().Any(x => x != round && x.ExternalID == body.ExternalId))
			{
				throw ApiException.Conflict("another round has externalId " + body.ExternalId);
			}
			ApplyRound(round, body.Name, body.ExternalId);
			return ToDto(round);
		}

		private object DeleteRound(ApiRequest r)
		{
			var round = RoundRef(r);
			var current = RaceManager.CurrentRace;
			// Deleting is blocked only when the current race belongs to this round and is running
			// or in its pre-start delay; other races in the round don't block it.
			if (current != null && current.Round == round && (current.Running || RaceManager.PreRaceStartDelay))
			{
				throw ApiException.Conflict("a race in the round is running");
			}
			eventManager.RoundManager.RemoveRound(round);
			Log("round removed " + round);
			return new OkDto { Message = "round deleted" };
		}

		/// <summary>
		/// List the event's races, filterable by state, round, pilot and externalId.
		/// </summary>
		private object ListRaces(ApiRequest r)
		{
			IEnumerable<Race> races = RaceManager.Races.Where(x => x.Valid);
			string state = r.Query["state"];
			if (!string.IsNullOrEmpty(state))
			{
				if (!new[] { "pending", "running", "finished" }.Contains(state))
				{
					throw ApiException.BadRequest("state must be pending, running or finished");
				}
				// State is matched exactly, so "Running" is rejected by the check above.
				races = races.Where(x => RaceState(x) == state);
			}
			string round = r.Query["round"];
			if (!string.IsNullOrEmpty(round))
			{
				Guid parsed;
				if (!Guid.TryParse(round, out parsed))
				{
					throw ApiException.BadRequest("round must be a round ID");
				}
				races = races.Where(x => x.Round != null && x.Round.ID == parsed);
			}
			Pilot pilot = PilotFilter(r);
			if (pilot != null)
			{
				races = races.Where(x => x.HasPilot(pilot));
			}
			int? ext = ExternalIdFilter(r);
			if (ext != null)
			{
				races = races.Where(x => x.ExternalID == ext.Value);
			}
			// Races with no round sort as order 0, ahead of or among the first round, then by
			// RaceOrder.
			return races.OrderBy(x => x.Round?.Order ?? 0).ThenBy(x => x.RaceOrder).Select(ToSummary).ToList();
		}

		/// <summary>
		/// Add a race and the pilots in it. The race goes into the given round, or into a new
		/// empty round if none is given. Each pilot takes the channel asked for, the event
		/// channel they are on, or a free one.
		/// </summary>
		private object CreateRace(ApiRequest r)
		{
			var body = r.BodyAs<RaceCreateRequest>();
			// Target laps are checked before anything is made, so a bad value adds no round or race.
			if (body.TargetLaps is < 0 or > 1000)
			{
				throw ApiException.BadRequest("targetLaps must be 0-1000");
			}
			Round round = null;
			EventTypes newRoundType = default;
			if (body.RoundId != null)
			{
				round = Rounds().FirstOrDefault(x => x.ID == body.RoundId.Value);
				if (round == null)
				{
					throw ApiException.NotFound("round");
				}
			}
			else
			{
				// Without a roundId a new empty round is created once the later checks have passed,
				// so a request that fails below leaves no round behind.
				newRoundType = ParseEventType(body.EventType, eventManager.Event.EventType);
			}
			if (body.MakeCurrent && RaceManager.CurrentRace != null && (RaceManager.CurrentRace.Running || RaceManager.PreRaceStartDelay))
			{
				throw ApiException.Conflict("another race is running, so the new race can't be selected");
			}
			// Only valid races count as duplicates, and an externalId of 0 is never checked.
			if (body.ExternalId != null && body.ExternalId != 0 && RaceManager.Races.Any(x => x.Valid && x.ExternalID == body.ExternalId))
			{
				throw ApiException.Conflict("a race with externalId " + body.ExternalId + " already exists");
			}
			// The line-up is built and checked before the race is added, so a bad pilot or channel
			// adds no race or round.
			List<Tuple<Pilot, Channel>> lineup = Lineup(body.Pilots);
			round ??= eventManager.RoundManager.CreateEmptyRound(newRoundType, null, null);
			Race race = RaceManager.AddRaceToRound(round);
			if (lineup.Any())
			{
				RaceManager.SetRacePilots(race, lineup, false);
			}
			if (body.ExternalId != null || body.TargetLaps != null)
			{
				ApplyRace(race, body.ExternalId, body.TargetLaps);
			}
			if (body.MakeCurrent)
			{
				// The race is selected only after its pilots and settings are applied.
				RaceManager.SetRace(race);
			}
			Log("race added " + race.RaceName);
			return ToDto(race);
		}

		private List<Tuple<Pilot, Channel>> Lineup(IEnumerable<RacePilotRequest> seats)
		{
			var lineup = new List<Tuple<Pilot, Channel>>();
			// A null list gives an empty line-up.
			foreach (RacePilotRequest seat in seats ?? Enumerable.Empty<RacePilotRequest>())
			{
				var pilot = PilotRef(seat?.Pilot, true);
				if (lineup.Any(x => x.Item1 == pilot))
				{
					throw ApiException.BadRequest(pilot.Name + " is listed twice");
				}
				// A channel counts as taken if a pilot in the line-up already uses it or one that
				// interferes with it, so two seats can't share a frequency.
				Func<Channel, bool> taken = c => lineup.Any(x => x.Item2 == c || x.Item2.InterferesWith(c));
				Channel channel = ChannelRef(seat.Channel);
				if (channel != null)
				{
					if (taken(channel))
					{
						throw ApiException.BadRequest("two pilots are on " + channel.GetBandChannelText());
					}
				}
				else
				{
					// Without a requested channel the pilot's event channel is used if free,
					// otherwise the first event channel that is free.
					channel = eventManager.GetChannel(pilot);
					if (channel == null || taken(channel))
					{
						channel = eventManager.Channels.FirstOrDefault(c => !taken(c));
					}
					if (channel == null)
					{
						throw ApiException.BadRequest("no free channel for " + pilot.Name);
					}
				}
				lineup.Add(Tuple.Create(pilot, channel));
			}
			return lineup;
		}

		private object DeleteRace(ApiRequest r)
		{
			var race = RaceRef(r);
			NotWhileRunning(race);
			RaceManager.RemoveRace(race, false);
			Log("race removed " + race.RaceName);
			return new OkDto { Message = "race deleted" };
		}

		/// <summary>
		/// Clear a race's laps and timing.
		/// </summary>
		private object ResetRace(ApiRequest r)
		{
			var race = RaceRef(r);
			NotWhileRunning(race);
			RaceManager.ResetRace(race);
			Log("race reset " + race.RaceName);
			return ToDto(race);
		}

		/// <summary>
		/// Replace the line-up. On the selected race that hasn't been run, every pilot is taken
		/// off it first and the new seats are added one by one.
		/// </summary>
		private object SetRacePilots(ApiRequest r)
		{
			var race = RaceRef(r);
			NotWhileRunning(race);
			// The new line-up is fully checked before any pilot is removed, so a bad request
			// leaves the race as it was.
			List<Tuple<Pilot, Channel>> lineup = Lineup(r.BodyAsArray<List<RacePilotRequest>>());
			if (IsSelectedAndUnrun(race))
			{
				// The array copy lets pilots be removed from the race while looping over them.
				foreach (Pilot pilot in race.Pilots.Where(p => p != null).ToArray())
				{
					RaceManager.RemovePilotFromCurrentRace(pilot, false);
				}
				foreach (Tuple<Pilot, Channel> seat in lineup)
				{
					Seat(race, seat.Item1, seat.Item2);
				}
			}
			else
			{
				RaceManager.SetRacePilots(race, lineup, false);
			}
			Log("line-up set " + race.RaceName);
			return ToDto(race);
		}

		/// <summary>
		/// Add someone to a race. `channel` seats the pilot on that frequency; without it the
		/// pilot keeps their channel in the race, or takes the event's channel for them, or one
		/// that's free.
		/// </summary>
		private object AddRacePilot(ApiRequest r)
		{
			var race = RaceRef(r);
			NotWhileRunning(race);
			var body = r.BodyAs<RacePilotRequest>();
			var pilot = PilotRef(body.Pilot, true);
			Channel channel = ChannelRef(body.Channel);
			if (channel == null)
			{
				channel = race.HasPilot(pilot) ? race.GetChannel(pilot) : null;
				if (channel == null)
				{
					Channel mine = eventManager.GetChannel(pilot);
					// The event channel is used only if the race has it free; otherwise
					// RaceManager picks a free one.
					channel = (mine != null && race.IsFrequencyFree(mine)) ? mine : RaceManager.GetFreeChannel(race, null);
				}
			}
			if (channel == null)
			{
				throw ApiException.Conflict("the race has no free channel");
			}
			Pilot onChannel = race.GetPilot(channel);
			// Asking for the channel the pilot already holds in this race is allowed and re-seats
			// them.
			if (onChannel != null && onChannel != pilot)
			{
				throw ApiException.Conflict(onChannel.Name + " is already on " + channel.GetBandChannelText());
			}
			Seat(race, pilot, channel);
			Log("pilot seated " + pilot.Name + " " + race.RaceName);
			return ToDto(race);
		}

		/// <summary>
		/// Remove someone from a race, found by pilot ID or name.
		/// </summary>
		private object RemoveRacePilot(ApiRequest r)
		{
			var race = RaceRef(r);
			NotWhileRunning(race);
			// The pilotId parameter matches either the pilot's ID text or their name, both without
			// case, and only among pilots in this race.
			var pilot = race.Pilots.FirstOrDefault(p => p != null && (((p.ID.ToString()).Equals(r.Param("pilotId"), StringComparison.OrdinalIgnoreCase)) || string.Equals(p.Name, r.Param("pilotId"), StringComparison.OrdinalIgnoreCase)));
			if (pilot == null)
			{
				throw ApiException.NotFound("pilot in that race");
			}
			if (IsSelectedAndUnrun(race))
			{
				// A selected, unrun race is changed through the current-race path; any other race
				// directly.
				RaceManager.RemovePilotFromCurrentRace(pilot, false);
			}
			else
			{
				RaceManager.RemovePilot(race, pilot, true);
			}
			Log("pilot unseated " + pilot.Name + " " + race.RaceName);
			return ToDto(race);
		}

		/// <summary>
		/// True while `race` is the race FPVTrackside has selected and it hasn't been started.
		/// </summary>
		private bool IsSelectedAndUnrun(Race race)
		{
			return race == RaceManager.CurrentRace && !race.Started;
		}

		/// <summary>
		/// Seat a pilot on a race and channel: through the current race when it is selected and
		/// unrun, directly on the race otherwise.
		/// </summary>
		private void Seat(Race race, Pilot pilot, Channel channel)
		{
			bool result;
			if (IsSelectedAndUnrun(race))
			{
				// The pilot is taken off first, so that a pilot already in the race ends up on the
				// new channel rather than on two.
				if (race.HasPilot(pilot))
				{
					RaceManager.RemovePilotFromCurrentRace(pilot, false);
				}
				result = RaceManager.AddPilot(channel, pilot);
			}
			else
			{
				result = RaceManager.SetPilot(race, channel, pilot, true);
			}
			if (!result)
			{
				throw ApiException.Conflict("FPVTrackside refused to seat " + pilot.Name + " on " + channel.GetBandChannelText() + " (is that channel in the event and free?)");
			}
		}

		private Pilot RacePilot(Race race, string reference)
		{
			var pilot = PilotRef(reference, false);
			if (!race.HasPilot(pilot))
			{
				throw ApiException.BadRequest(pilot.Name + " is not in that race");
			}
			return pilot;
		}
	}
}
