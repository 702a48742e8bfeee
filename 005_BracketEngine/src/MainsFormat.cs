using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;

namespace BracketEngine
{
	// ---------- mains ----------

// MainsFormat is the mains race format: fixed mains, one race per main
// per round, the persisted seed order, points per placement, drop-worst,
// ascending or descending.
public class MainsFormat : IRaceFormat
{
	private const string MainsAscending = "ascending";
	private const string MainsDescending = "descending";

	MainsState state;

	MainsFormat(MainsState state) => this.state = state;

	public static MainsFormat New(FormatConfig cfg)
	{
		var names = FormatUtil.TrimNames(cfg.PilotNames);
		var mc = new MainsConfig
		{
			Mains = cfg.Mains,
			Rounds = cfg.Rounds,
			Direction = cfg.Direction ?? "",
			PointsTable = cfg.PointsTable is null ? null : new SortedDictionary<int, int>(cfg.PointsTable),
			DropWorst = cfg.DropWorst,
			Rosters = cfg.MainsRosters is null ? null : new GoMap<List<string>>(cfg.MainsRosters),
			Divisions = cfg.MainsDivisions,
		};
		ValidateMainsConfig(mc, names.Count);

		var seedIdx = new Dictionary<string, int>();
		for (int i = 0; i < names.Count; i++)
		{
			// A duplicate name keeps the later index.
			seedIdx[names[i]] = i;
		}

		// Rosters are computed against the trimmed labels written back by ValidateMainsConfig, so
		// this must run after validation.
		var rosters = MainsRosters(mc.Mains, names, cfg.MainsRosters, seedIdx);

		var state = new MainsState
		{
			Cfg = mc,
			SeedOrder = Go.Copy(names),
		};

		foreach (var label in mc.Mains)
		{
			var pilots = rosters[label];
			var main = new Main
			{
				Label = label,
				Pilots = pilots,
			};
			for (int r = 1; r <= mc.Rounds; r++)
			{
				main.Races = Go.Append(main.Races, new MainsRace
				{
					Id = label + "-R" + Go.Itoa(r),
					Round = r,
					Pilots = Go.Copy(pilots),
				});
			}
			state.Mains = Go.Append(state.Mains, main);
		}
		return new MainsFormat(state);
	}

	// validates the main labels (trimmed, at least one, at least one
	// pilot per main), rounds, direction, drop-worst and the points
	// table (required).
	internal static void ValidateMainsConfig(MainsConfig mc, int pilotCount)
	{
		var labels = new List<string>();
		foreach (var l in Go.Iter(mc.Mains))
		{
			var t = Go.TrimSpace(l);
			if (t != "")
			{
				labels.Add(t);
			}
		}
		if (labels.Count < 1)
			throw new BracketException("mains: need at least 1 main");
		if (pilotCount < labels.Count)
			throw new BracketException("mains: need at least one pilot per main (" + Go.Itoa(pilotCount) + " pilots, " + Go.Itoa(labels.Count) + " mains)");
		// Later code uses the trimmed, non-empty labels only; blank labels are silently dropped
		// before the pilot-count check.
		mc.Mains = labels;

		if (mc.Rounds < 1)
			throw new BracketException("mains: need at least 1 round");
		if (mc.Direction != MainsAscending && mc.Direction != MainsDescending)
			throw new BracketException("mains: direction must be \"ascending\" or \"descending\"");
		// A negative drop-worst is treated as no drops rather than an error.
		if (mc.DropWorst < 0)
			mc.DropWorst = 0;
		// Drop-worst must leave at least one round counting for a pilot who raced every round.
		if (mc.DropWorst >= mc.Rounds)
			throw new BracketException("mains: drop-worst (" + Go.Itoa(mc.DropWorst) + ") must be fewer than the number of rounds (" + Go.Itoa(mc.Rounds) + ")");

		if (mc.PointsTable is null || mc.PointsTable.Count == 0)
			throw new BracketException("mains: a points table is required");

		ValidateDivisions(mc);
	}

	// checks the optional divisions: every referenced main is known and
	// belongs to exactly one division, no division is empty; names,
	// mains and skills are trimmed.
	internal static void ValidateDivisions(MainsConfig mc)
	{
		// No divisions is valid; ResolveDivisions later supplies one unnamed division holding
		// every main.
		if (Go.Len(mc.Divisions) == 0)
		{
			return;
		}
		var known = new HashSet<string>(mc.Mains);
		var owner = new Dictionary<string, string>();
		var trimmed = new List<MainsDivision>();
		foreach (var d in Go.Iter(mc.Divisions))
		{
			var name = Go.TrimSpace(d.Name);
			var mains = new List<string>();
			foreach (var ml in Go.Iter(d.Mains))
			{
				var m = Go.TrimSpace(ml);
				if (m == "")
					continue;
				if (!known.Contains(m))
					throw new BracketException("mains: division " + Go.Quote(name) + " references unknown main " + Go.Quote(m));
				if (owner.TryGetValue(m, out var other))
					throw new BracketException("mains: main " + Go.Quote(m) + " is assigned to both " + Go.Quote(other) + " and " + Go.Quote(name));
				owner[m] = name;
				mains.Add(m);
			}
			if (mains.Count == 0)
				throw new BracketException("mains: division " + Go.Quote(name) + " has no mains");
			List<string> skills = null;
			foreach (var s in Go.Iter(d.Skills))
			{
				var t = Go.TrimSpace(s);
				if (t != "")
				{
					skills = Go.Append(skills, t);
				}
			}
			trimmed.Add(new MainsDivision
			{
				Name = name,
				Mains = mains,
				Skills = skills,
				ClassId = d.ClassId,
			});
		}
		// Only runs when divisions are declared: every main must then be owned by exactly one
		// division.
		if (owner.Count != mc.Mains.Count)
			throw new BracketException("mains: divisions cover " + Go.Itoa(owner.Count) + " of " + Go.Itoa(mc.Mains.Count) + " mains — every main must be in exactly one division");
		mc.Divisions = trimmed;
	}

	// partitions n into m near-equal sizes, extras to
	// the back: 29 / 3 = [9, 10, 10].
	internal static List<int> MainSizes(int n, int m)
	{
		int baseSize = n / m;
		int extra = n % m;
		var sizes = new List<int>();
		for (int i = 0; i < m; i++)
		{
			int size = baseSize;
			// The last "extra" mains get one more pilot: n=29, m=3 gives base 9, extra 2, so
			// indices 1 and 2 get 10.
			if (i >= m - extra)
				size++;
			sizes.Add(size);
		}
		return sizes;
	}

	// builds the label → roster map. Validated explicit
	// assignment when given (every pilot exactly once, no
	// strangers, no empties); else the seed-ordered partition.
	internal static Dictionary<string, List<string>> MainsRosters(
		List<string> labels, List<string> names,
		Dictionary<string, List<string>> explicitRosters,
		Dictionary<string, int> seedIdx)
	{
		var rosters = new Dictionary<string, List<string>>();
		if (explicitRosters is not null && explicitRosters.Count > 0)
		{
			var claimed = new Dictionary<string, string>();
			foreach (var label in labels)
			{
				explicitRosters.TryGetValue(label, out var pilots);
				foreach (var p in Go.Iter(pilots))
				{
					if (!seedIdx.ContainsKey(p))
						throw new BracketException("mains: assignment references unknown pilot " + Go.Quote(p));
					if (claimed.TryGetValue(p, out var other))
						throw new BracketException("mains: pilot " + Go.Quote(p) + " assigned to both " + other + " and " + label);
					claimed[p] = label;
				}
			}
			// Together with the per-pilot checks this proves every pilot is assigned exactly once;
			// roster keys that are not a configured label are never read.
			if (claimed.Count != names.Count)
				throw new BracketException("mains: assignment covers " + Go.Itoa(claimed.Count) + " of " + Go.Itoa(names.Count) + " pilots");
			foreach (var label in labels)
			{
				explicitRosters.TryGetValue(label, out var given);
				var pilots = Go.Copy(given);
				if (pilots is not null)
				{
					// Explicit rosters are reordered by seed index so tie-breaks and race pilot
					// lists follow seed order regardless of input order.
					Go.SortStable(pilots, (a, b) => seedIdx[a] < seedIdx[b]);
				}
				// Checked after the coverage test, so a label missing from the explicit map fails
				// here with "has no pilots".
				if (Go.Len(pilots) < 1)
					throw new BracketException("mains: " + label + " main has no pilots");
				rosters[label] = pilots;
			}
			return rosters;
		}

		var sizes = MainSizes(names.Count, labels.Count);
		int at = 0;
		for (int i = 0; i < labels.Count; i++)
		{
			// Names are taken in seed order, so the first main holds the top seeds and the smaller
			// mains come first.
			rosters[labels[i]] = Go.Copy(names.GetRange(at, sizes[i]));
			at += sizes[i];
		}
		return rosters;
	}

	public static MainsFormat FromState(FormatConfig cfg, string raw)
	{
		if (string.IsNullOrEmpty(raw))
		{
			return New(cfg);
		}
		// A saved state is used as is; cfg is ignored and the saved config is not re-validated.
		return new MainsFormat(Decode(raw));
	}

	static MainsState Decode(string raw)
	{
		try
		{
			// A JSON null yields an empty state and a missing config an empty one, so later code
			// can read Cfg without null checks.
			var s = BracketJson.Deserialize<MainsState>(raw) ?? new MainsState();
			if (s.Cfg is null)
				s.Cfg = new MainsConfig();
			return s;
		}
		catch (Newtonsoft.Json.JsonException e)
		{
			// JSON errors are rethrown as BracketException so callers handle one exception type.
			throw new BracketException(e.Message);
		}
	}

	public string Kind => "mains";

	public string LayoutKind => "mains-table";

	public MainsState State() => state;

	public string StateJson() => BracketJson.Serialize(state);

	public void RestoreState(string raw) => state = Decode(raw);

	// finds a race by id, searching every main.
	internal MainsRace FindRace(string id, out Main owner)
	{
		for (int mi = 0; mi < Go.Len(state.Mains); mi++)
		{
			var m = state.Mains[mi];
			for (int ri = 0; ri < Go.Len(m.Races); ri++)
			{
				var rc = m.Races[ri];
				if (rc.Id == id)
				{
					owner = m;
					return state.Mains[mi].Races[ri];
				}
			}
		}
		owner = null;
		return null;
	}

	// Races emits one view per main-race. An entered race lists its
	// pilots in finishing order; the title is prefixed with the main's
	// division name when it has one, and entered races are editable.
	public IReadOnlyList<RaceView> Races()
	{
		var divOf = new Dictionary<string, string>();
		foreach (var d in ResolveDivisions())
		{
			foreach (var m in Go.Iter(d.Mains))
			{
				divOf[m] = d.Name;
			}
		}
		var views = new List<RaceView>();
		foreach (var main in Go.Iter(state.Mains))
		{
			foreach (var r in Go.Iter(main.Races))
			{
				var pilots = r.Pilots;
				// An entered race lists pilots in finishing order; otherwise the roster order is
				// shown.
				if (r.IsComplete && Go.Len(r.Placement) > 0)
				{
					pilots = r.Placement;
				}
				var title = main.Label + " Main — Round " + Go.Itoa(r.Round);
				if (divOf.TryGetValue(main.Label, out var div) && !string.IsNullOrEmpty(div))
				{
					title = div + " · " + title;
				}
				var rv = new RaceView
				{
					Id = r.Id,
					Round = r.Round,
					GroupLabel = main.Label + " Main · Round " + Go.Itoa(r.Round),
					Title = title,
					Pilots = Go.Copy(pilots),
					IsComplete = r.IsComplete,
					FullPlacement = r.IsComplete,
					ExpectedWinners = Go.Len(r.Pilots),
					CanEdit = r.IsComplete,
				};
				views.Add(rv);
			}
		}
		return views;
	}

	// ApplyPlacement records a main-race result as the full finishing
	// order of the race's pilots. The race must exist and not yet be
	// complete, and the placement must hold exactly the race's pilots.
	public void ApplyPlacement(string raceId, IList<string> placement)
	{
		var r = FindRace(raceId, out _);
		if (r is null)
		{
			throw new BracketException("mains: race " + raceId + " not found");
		}
		// First entry is refused once complete; changes go through EditRace, which skips this
		// check.
		if (r.IsComplete)
		{
			throw new BracketException("mains: race " + raceId + " already complete (use edit)");
		}
		// A non-null result describes how the placement differs from the race's pilots and becomes
		// part of the error.
		var mismatch = FormatUtil.SamePilotSet(r.Pilots, placement);
		if (mismatch != null)
		{
			throw new BracketException("mains: " + raceId + " placement " + mismatch);
		}
		r.Placement = Go.Copy(placement);
		r.IsComplete = true;
	}

	// any existing main-race can be edited.
	public bool CanEditRace(string raceId, out string reason)
	{
		var r = FindRace(raceId, out _);
		if (r is null)
		{
			reason = "race not found";
			return false;
		}
		reason = "";
		return true;
	}

	// EditRace replaces a main's round result; the race stays complete
	// and the standings are recomputed from the new placement.
	public void EditRace(string raceId, IList<string> placement)
	{
		var r = FindRace(raceId, out _);
		if (r is null)
		{
			throw new BracketException("mains: race " + raceId + " not found");
		}
		// the same checks as first entry
		var mismatch = FormatUtil.SamePilotSet(r.Pilots, placement);
		if (mismatch != null)
		{
			throw new BracketException("mains: " + raceId + " placement " + mismatch);
		}
		r.Placement = Go.Copy(placement);
		r.IsComplete = true;
	}

	// ResetRace clears a main's race back to unentered, leaving the roster.
	public void ResetRace(string raceId)
	{
		var r = FindRace(raceId, out _);
		if (r is null)
		{
			throw new BracketException("mains: race " + raceId + " not found");
		}
		// Clearing the placement removes this round from every standing, since ranking reads only
		// complete races.
		r.Placement = null;
		r.IsComplete = false;
	}

	// Champion is the leader of the first main when there is a single
	// division and that main is complete, or "" otherwise.
	public string Champion()
	{
		var divs = ResolveDivisions();
		// With several divisions there is no single champion; DivisionStandings gives one per
		// division.
		if (divs.Count != 1 || Go.Len(divs[0].Mains) == 0)
		{
			return "";
		}
		// The first main in the division is treated as the top main whose leader is champion.
		var main = MainByLabel(divs[0].Mains[0]);
		// The champion is only named once every round of that main is entered.
		if (main is null || !MainComplete(main))
		{
			return "";
		}
		var st = RankMain(main);
		if (st.Count == 0)
		{
			return "";
		}
		return st[0].Pilot;
	}

	public bool IsComplete()
	{
		for (int mi = 0; mi < Go.Len(state.Mains); mi++)
		{
			var m = state.Mains[mi];
			for (int ri = 0; ri < Go.Len(m.Races); ri++)
			{
				var rc = m.Races[ri];
				if (!rc.IsComplete)
				{
					return false;
				}
			}
		}
		return true;
	}

	class RoundScore
	{
		public int Round;
		public int Pts;
		public int Pos;
	}

	class PilotStats
	{
		public string Pilot;
		public int Total;
		public int SeedIdx;
		public List<RoundScore> Rounds = new List<RoundScore>();
		public HashSet<int> Dropped = new HashSet<int>();
	}

	int Points(int pos)
	{
		if (state.Cfg.PointsTable is not null && state.Cfg.PointsTable.TryGetValue(pos, out var v))
		{
			return v;
		}
		return 0;
	}

	// returns one main's pilots ordered best→worst (per the
	// direction, ties to seed order) with their round scores and
	// drops, so Standings and MainScoreboard agree. Pilots with no entered
	// rounds are included.
	List<PilotStats> RankedStats(Main main)
	{
		return RankedStatsThrough(main, 0);
	}

	// returns the main's standing counting only rounds 1..maxRound
	// (0 = all), same shape and tie-breaks as RankedStats.
	List<PilotStats> RankedStatsThrough(Main main, int maxRound)
	{
		var asc = state.Cfg.Direction == MainsAscending;
		var seedPos = new Dictionary<string, int>();
		for (int i = 0; i < Go.Len(state.SeedOrder); i++)
		{
			seedPos[state.SeedOrder[i]] = i;
		}

		var stats = new Dictionary<string, PilotStats>();
		for (int i = 0; i < Go.Len(main.Pilots); i++)
		{
			var p = main.Pilots[i];
			// A pilot missing from the persisted seed order falls back to its roster index, which
			// can collide with a real seed index; the stable sort then keeps roster order.
			int idx = seedPos.TryGetValue(p, out var v) ? v : i;
			stats[p] = new PilotStats
			{
				Pilot = p,
				SeedIdx = idx,
			};
		}
		for (int i = 0; i < Go.Len(main.Races); i++)
		{
			var r = main.Races[i];
			if (!r.IsComplete)
			{
				continue;
			}
			// maxRound 0 means no cap, so RankedStats (which passes 0) counts every entered round.
			if (maxRound > 0 && r.Round > maxRound)
			{
				continue;
			}
			for (int j = 0; j < Go.Len(r.Placement); j++)
			{
				// Placement names not on this main's roster are skipped rather than failing, so a
				// stale placement cannot add a pilot.
				if (stats.TryGetValue(r.Placement[j], out var s) && s is not null)
				{
					s.Rounds.Add(new RoundScore
					{
						Round = r.Round,
						Pts = Points(j + 1),
						Pos = j + 1,
					});
				}
			}
		}

		foreach (var s in stats.Values)
		{
			ApplyDrops(s, asc);
		}

		var ranked = new List<PilotStats>();
		foreach (var p in Go.Iter(main.Pilots))
		{
			ranked.Add(stats[p]);
		}
		Go.SortStable(ranked, (a, b) => CompareStats(a, b, asc) < 0);
		return ranked;
	}

	// ranks one main's pilots best→worst per the direction. Pilots
	// with no entered rounds are included (Detail "0 pts").
	internal List<Standing> RankMain(Main main)
	{
		var stats = RankedStats(main);
		var s = new List<Standing>();
		foreach (var st in stats)
		{
			s.Add(new Standing { Pilot = st.Pilot, Detail = Detail(st) });
		}
		return s;
	}

	void ApplyDrops(PilotStats s, bool asc)
	{
		s.Total = 0;
		foreach (var r in s.Rounds)
		{
			s.Total += r.Pts;
		}
		int n = state.Cfg.DropWorst;
		// Caps the drop count at one less than the rounds the pilot actually has, so at least one
		// round always counts. With drop-worst 2 and only 2 entered rounds, only 1 is dropped.
		if (n > s.Rounds.Count - 1)
		{
			n = s.Rounds.Count - 1;
		}
		if (n <= 0)
		{
			return;
		}
		var worst = new List<RoundScore>(s.Rounds);
		// Worst first: in ascending direction the highest points are worst, in descending the
		// lowest. The sort is stable, so among equal scores the earliest-entered round is the one
		// dropped.
		Go.SortStable(worst, (a, b) => asc ? a.Pts > b.Pts : a.Pts < b.Pts);
		for (int i = 0; i < n; i++)
		{
			s.Total -= worst[i].Pts;
			// Drops are recorded by round number, which Detail and the scoreboard use to mark the
			// cell.
			s.Dropped.Add(worst[i].Round);
		}
	}

	static int CompareStats(PilotStats a, PilotStats b, bool asc)
	{
		if (a.Total != b.Total)
		{
			// Ascending means fewer points rank higher; descending means more points rank higher.
			// The subtraction assumes totals stay far from int overflow.
			return asc ? a.Total - b.Total : b.Total - a.Total;
		}
		// Equal totals fall back to seed order, so ranking is deterministic and never depends on
		// dictionary order.
		return a.SeedIdx - b.SeedIdx;
	}

	static string Detail(PilotStats s)
	{
		var b = new StringBuilder();
		b.Append(Go.Itoa(s.Total));
		b.Append(" pts");
		if (s.Rounds.Count > 0)
		{
			b.Append(" (");
			for (int i = 0; i < s.Rounds.Count; i++)
			{
				var r = s.Rounds[i];
				if (i > 0)
				{
					b.Append(" ");
				}
				if (s.Dropped.Contains(r.Round))
				{
					b.Append("✗");
				}
				b.Append("R");
				b.Append(Go.Itoa(r.Round));
				b.Append(":");
				b.Append(Go.Itoa(r.Pts));
			}
			b.Append(")");
		}
		return b.ToString();
	}

	// the configured divisions, or a single unnamed division holding
	// every main in order.
	List<MainsDivision> ResolveDivisions()
	{
		if (Go.Len(state.Cfg.Divisions) > 0)
		{
			return state.Cfg.Divisions;
		}
		var labels = new List<string>();
		foreach (var m in Go.Iter(state.Mains))
		{
			labels.Add(m.Label);
		}
		return new List<MainsDivision> { new MainsDivision { Name = "", Mains = labels } };
	}

	Main MainByLabel(string label)
	{
		foreach (var m in Go.Iter(state.Mains))
		{
			if (m.Label == label)
			{
				return m;
			}
		}
		return null;
	}

	// Standings ranks every pilot: division by division, each main in
	// order, its pilots best→worst; Rank is the flattened overall
	// position. Detail is the points summary ("14 pts (R1:6 R2:8)").
	public IReadOnlyList<Standing> Standings()
	{
		var outp = new List<Standing>();
		int rank = 0;
		foreach (var d in ResolveDivisions())
		{
			foreach (var label in Go.Iter(d.Mains))
			{
				var m = MainByLabel(label);
				// Labels that match no main are skipped without consuming a rank.
				if (m is null)
					continue;
				foreach (var st in RankMain(m))
				{
					// Rank runs on across mains and divisions, so it reflects main order before
					// points.
					rank++;
					st.Rank = rank;
					outp.Add(st);
				}
			}
		}
		return outp;
	}

	// MainStandings is each main with its pilots ranked best→worst.
	public List<MainStandings> MainStandings()
	{
		var outp = new List<MainStandings>();
		foreach (var m in Go.Iter(state.Mains))
		{
			outp.Add(new MainStandings { Label = m.Label, Standings = RankMain(m) });
		}
		return outp;
	}

	// MainScoreboard is the per-main grid the UI renders: one row per
	// pilot sorted by the main's standing, one cell per round. An empty
	// label means the first main; false when the main isn't found.
	public bool MainScoreboard(string label, out MainScoreboard scoreboard)
	{
		Main main = null;
		if (string.IsNullOrEmpty(label))
		{
			if (Go.Len(state.Mains) > 0)
				main = state.Mains[0];
		}
		else
		{
			main = MainByLabel(label);
		}
		if (main is null)
		{
			scoreboard = new MainScoreboard();
			return false;
		}

		int nr = state.Cfg.Rounds;
		var board = new MainScoreboard { Label = main.Label, Rounds = nr };
		foreach (var st in RankedStats(main))
		{
			var row = new MainScoreRow { Pilot = st.Pilot, Total = st.Total, Cells = new List<MainRoundCell>() };
			for (int i = 0; i < nr; i++)
			{
				row.Cells.Add(new MainRoundCell { Round = i + 1 });
			}
			foreach (var rs in st.Rounds)
			{
				// Rounds outside 1..Rounds, possible only from an inconsistent saved state, are
				// left out of the grid.
				if (rs.Round >= 1 && rs.Round <= nr)
				{
					row.Cells[rs.Round - 1] = new MainRoundCell
					{
						Round = rs.Round,
						Points = rs.Pts,
						Position = rs.Pos,
						HasResult = true,
						Dropped = st.Dropped.Contains(rs.Round),
					};
				}
			}
			board.Rows = Go.Append(board.Rows, row);
		}
		scoreboard = board;
		return true;
	}

	// MainRanksThrough is each pilot's rank in a main's standing
	// considering only rounds 1..maxRound. Null when the main isn't
	// found; a pilot with no scored rounds ≤ maxRound gets no entry.
	public Dictionary<string, int> MainRanksThrough(string label, int maxRound)
	{
		Main main = null;
		if (string.IsNullOrEmpty(label))
		{
			if (Go.Len(state.Mains) > 0)
				main = state.Mains[0];
		}
		else
		{
			main = MainByLabel(label);
		}
		if (main is null)
			return null;
		var ranked = RankedStatsThrough(main, maxRound);
		var outp = new Dictionary<string, int>();
		int rank = 0;
		foreach (var st in ranked)
		{
			// Ranks stay consecutive over the pilots that did race; unscored pilots leave no gap.
			if (st.Rounds.Count == 0)
				continue; // no races ≤ maxRound: stays unranked
			rank++;
			outp[st.Pilot] = rank;
		}
		return outp;
	}

	// DivisionStandings is the structured divisional standings: one
	// entry per division, its mains ranked (best→worst) in order, and
	// the division's champion once its first main is complete. Without
	// declared divisions there is a single unnamed one.
	public List<DivisionStandings> DivisionStandings()
	{
		var divs = ResolveDivisions();
		var outp = new List<DivisionStandings>();
		foreach (var d in divs)
		{
			var ds = new DivisionStandings
			{
				Name = d.Name,
				ClassId = d.ClassId,
				Complete = true,
			};
			for (int i = 0; i < Go.Len(d.Mains); i++)
			{
				var label = d.Mains[i];
				var m = MainByLabel(label);
				if (m is null)
					continue;
				var st = RankMain(m);
				ds.Mains = Go.Append(ds.Mains, new MainStandings { Label = m.Label, Standings = st });
				var done = MainComplete(m);
				if (!done)
					ds.Complete = false;
				// Only the first main's leader becomes division champion, and only once that main
				// is complete.
				if (i == 0 && done && st.Count > 0)
					ds.Champion = st[0].Pilot;
			}
			outp.Add(ds);
		}
		return outp;
	}

	static bool MainComplete(Main main)
	{
		foreach (var r in Go.Iter(main.Races))
		{
			if (!r.IsComplete)
				return false;
		}
		return true;
	}
}


// MainsProgressionFormat is the mains-progression race format: an
// adapter that exposes the engine's Mains orchestrator as a race format.
public class MainsProgressionFormat : IRaceFormat
{
	Mains m;

	MainsProgressionFormat(Mains m)
	{
		this.m = m;
	}

	internal static MainsProgressionConfig ToEngineConfig(FormatConfig cfg)
	{
		return new MainsProgressionConfig
		{
			PilotCount = cfg.PilotCount,
			PilotNames = cfg.PilotNames,
			PilotsPerMain = cfg.PilotsPerMain,
			BumpUp = cfg.BumpUp,
			CTA = cfg.QualifierCTA,
			AceWinsRequired = cfg.AceWinsRequired,
			PhotoSeed = cfg.QualifierPhotoSeed,
			CTAMains = cfg.CTAMains,
			PilotsPerRace = cfg.PilotsPerRace,
			Advance = cfg.PilotsToAdvance,
		};
	}

	public static MainsProgressionFormat New(FormatConfig cfg)
	{
		return new MainsProgressionFormat(BracketEngine.Mains.New(ToEngineConfig(cfg)));
	}

	public static MainsProgressionFormat FromState(FormatConfig cfg, string raw)
	{
		if (string.IsNullOrEmpty(raw))
			return New(cfg);
		var st = Decode(raw);
		return new MainsProgressionFormat(BracketEngine.Mains.FromState(ToEngineConfig(cfg), st));
	}

	static MainsProgressionState Decode(string raw)
	{
		try
		{
			var s = BracketJson.Deserialize<MainsProgressionState>(raw);
			return s ?? new MainsProgressionState();
		}
		catch (Newtonsoft.Json.JsonException e)
		{
			throw new BracketException(e.Message);
		}
	}

	// Mains exposes the engine's orchestrator.
	public Mains Mains() => m;

	public string Kind => "mainsprogression";

	public string LayoutKind => "mains-progression-tabs";

	public MainsProgressionState State() => m.State();
	public string StateJson() => BracketJson.Serialize(m.State());

	// RestoreState restores from a saved JSON string, a no-op for empty,
	// keeping the config the orchestrator was built with.
	public void RestoreState(string raw)
	{
		if (string.IsNullOrEmpty(raw))
			return;
		var st = Decode(raw);
		// The saved state is rebuilt with the orchestrator's existing config, not one read from
		// the JSON.
		m = BracketEngine.Mains.FromState(m.Cfg(), st);
	}

	// ApplyPlacement records a placement for the race id "<Main>:<inner id>".
	public void ApplyPlacement(string raceId, IList<string> placement)
	{
		m.ApplyPlacement(raceId, placement);
	}

	public bool CanEditRace(string raceId, out string reason)
	{
		return m.CanEditRace(raceId, out reason);
	}

	public void EditRace(string raceId, IList<string> placement)
	{
		m.EditRace(raceId, placement);
	}

	public void ResetRace(string raceId)
	{
		m.ResetRace(raceId);
	}

	public string Champion()
	{
		return m.Champion();
	}

	public bool IsComplete()
	{
		return m.IsComplete();
	}

	// Standings is the orchestrator's overall ranking, numbered from 1,
	// each detailed with the pilot's main and position in it.
	public IReadOnlyList<Standing> Standings()
	{
		var rows = m.Ranking();
		var s = new List<Standing>();
		int seq = 0;
		foreach (var row in Go.Iter(rows))
		{
			s.Add(new Standing
			{
				Rank = seq + 1,
				Pilot = row.Pilot,
				Detail = row.Main + " Main · " + PosOrdinal(row.MainRank),
			});
			seq++;
		}
		return s;
	}

	// Races emits one view per qualifier race, flattened across every main.
	// The race id is namespaced by main ("<Main>:<inner id>") so
	// ApplyPlacement routes back into that main's qualifier; completed races
	// are editable when the orchestrator allows it.
	public IReadOnlyList<RaceView> Races()
	{
		var views = new List<RaceView>();
		foreach (var mv in m.MainViews())
		{
			if (mv.Qual is null)
				continue;
			var st = mv.Qual.State();
			var customTitles = QualifierFormat.QualRaceTitles(st);
			foreach (var r in Go.Iter(st.Races))
			{
				// The "<main>:<inner id>" prefix is what ApplyPlacement and CanEditRace use to
				// route back to the right main.
				var id = mv.Label + ":" + r.Id;
				bool editable = false;
				if (r.IsComplete)
				{
					editable = m.CanEditRace(id, out _);
				}
				// A race without a custom title gets an empty title after the main prefix.
				customTitles.TryGetValue(r.Id, out var title);
				views.Add(new RaceView
				{
					Id = id,
					Round = r.Round,
					GroupLabel = mv.Label + " Main · " + QualifierFormat.QualSlotLabel(r.Bracket),
					Title = mv.Label + " Main · " + title,
					Pilots = Go.Copy(r.Pilots),
					Winners = Go.Copy(r.Winners),
					Losers = Go.Copy(r.Losers),
					IsComplete = r.IsComplete,
					FullPlacement = r.FullPlacement,
					IsVoid = r.IsVoid,
					ExpectedWinners = mv.Qual.ExpectedWinners(r),
					CanEdit = editable,
				});
			}
		}
		return views;
	}

	// PosOrdinal formats a 1-based rank as an English ordinal: st, nd, rd for
	// 1/2/3 and th elsewhere (11, 12, 13).
	internal static string PosOrdinal(int n)
	{
		string suffix = "th";
		// 11, 12 and 13 (and 111 etc.) take "th" although they end in 1, 2 or 3: 21 gives "21st",
		// 112 gives "112th".
		if (n % 100 < 11 || n % 100 > 13)
		{
			switch (n % 10)
			{
				case 1:
					suffix = "st";
					break;
				case 2:
					suffix = "nd";
					break;
				case 3:
					suffix = "rd";
					break;
			}
		}
		return Go.Itoa(n) + suffix;
	}
}

}
