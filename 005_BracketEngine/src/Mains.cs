/*
 * Runs a multi-main bracket: pilots, in seed order, are split into lettered mains, and each main
 * is a Qual bracket that is built only when it can be filled. The highest-index main is built
 * first. When any main completes, its top BumpUp qualifiers join the residents of the main one
 * index lower, which is then built, up to main 0, whose winner is the champion. The Qual objects
 * (quals) and the persisted MainsProgressionState must stay in step, so every mutation writes
 * q.State() back. Edits to a completed main rebuild or tear down the mains fed by it.
 */
namespace BracketEngine
{
	public class Mains
	{
		/// <summary>
		/// Separates the main label from the inner race id, as in "B:r3".
		/// </summary>
		public const string IdSep = ":";

		/// <summary>
		/// Normalised copy of the caller's config, set by New or FromState.
		/// </summary>
		internal MainsProgressionConfig? cfg;
		internal MainsProgressionState? state;
		/// <summary>
		/// Live brackets keyed by main label; only built mains have an entry.
		/// </summary>
		internal Dictionary<string, Qual>? quals;
		/// <summary>
		/// Pilot name to its index in the normalised name list; a lower number is a better seed.
		/// </summary>
		internal Dictionary<string, int>? seed;

		private Mains()
		{
		}
		
		/// <summary>
		/// CTA is off for every main unless cfg.CTA is set. An empty CTAMains list enables it for
		/// "A" only, and a "*" entry enables it for all mains.
		/// </summary>
		public static bool CTAForMain(MainsProgressionConfig cfg, string label)
		{
			if (!cfg.CTA)
			{
				return false;
			}
			if (Go.Len(cfg.CTAMains) == 0)
			{
				return label == "A";
			}
			foreach (var m in cfg.CTAMains)
			{
				if (m == "*" || m == label)
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Normalises the config, checks it, splits the residents, and builds only the last main.
		/// The other mains wait for pilots bumped up from the main after them.
		/// </summary>
		public static Mains New(MainsProgressionConfig config)
		{
			var cfg = NormaliseConfig(config);
			if (Go.Len(cfg.PilotNames) < 2)
			{
				throw new BracketException("mainsbracket: need at least 2 pilots");
			}
			// Keeps PilotsPerMain - BumpUp positive, which MainCount's loop needs in order to
			// advance.
			if (cfg.BumpUp >= cfg.PilotsPerMain)
			{
				throw new BracketException("mainsbracket: bump-up must be smaller than pilots-per-main");
			}
			ResidentRosters(cfg, out var rosters, out var labels);
			var st = new MainsProgressionState
			{
				Cfg = cfg
			};
			foreach (var label in labels)
			{
				st.Mains = Go.Append(st.Mains, new MainState
				{
					Label = label,
					Roster = rosters[label]
				});
			}
			var m = new Mains
			{
				cfg = cfg,
				state = st,
				quals = [],
				seed = SeedMap(cfg.PilotNames)
			};
			var last = st.Mains[st.Mains.Count - 1];
			m.BuildMain(st.Mains.Count - 1, last.Roster);
			return m;
		}
		/// <summary>
		/// Rebuilds the Qual objects from saved state for mains marked Built. Unbuilt mains stay
		/// absent from quals and are built later by bumps. A failing main is reported with its
		/// label.
		/// </summary>
		public static Mains FromState(MainsProgressionConfig config, MainsProgressionState? st)
		{
			if (st == null)
			{
				throw new BracketException("mainsbracket: state is nil");
			}
			var cfg = NormaliseConfig(config);
			var m = new Mains
			{
				cfg = cfg,
				state = st,
				quals = [],
				seed = SeedMap(cfg.PilotNames)
			};
			st.Cfg = cfg;
			foreach (var main in Go.Iter(st.Mains))
			{
				if (!main.Built || main.State == null)
				{
					continue;
				}
				Qual qual;
				try
				{
					qual = BracketEngine.Qual.FromState(m.PerMainCfg(main, main.Roster), main.State);
				}
				catch (BracketException e)
				{
					throw new BracketException("mainsbracket: rehydrate main " + main.Label + ": " + e.Message);
				}
				m.quals[main.Label] = qual;
			}
			return m;
		}
		
		/// <summary>
		/// Works on a clone, so the caller's config is never changed. Out-of-range values fall back
		/// to defaults, and Advance is capped below PilotsPerRace: for example, PilotsPerRace 4
		/// with Advance 5 becomes Advance 3.
		/// </summary>
		static MainsProgressionConfig NormaliseConfig(MainsProgressionConfig config)
		{
			var cfg = config.Clone();
			cfg.PilotNames = TrimNames(cfg.PilotNames);
			cfg.PilotCount = cfg.PilotNames.Count;
			if (cfg.PilotsPerMain < 2)
			{
				cfg.PilotsPerMain = 16;
			}
			if (cfg.BumpUp < 1)
			{
				cfg.BumpUp = 4;
			}
			if (cfg.AceWinsRequired < 1)
			{
				cfg.AceWinsRequired = 2;
			}
			if (cfg.PilotsPerRace < 2 || cfg.PilotsPerRace > 8)
			{
				cfg.PilotsPerRace = 4;
			}
			if (cfg.Advance < 1)
			{
				cfg.Advance = 2;
			}
			if (cfg.Advance >= cfg.PilotsPerRace)
			{
				cfg.Advance = cfg.PilotsPerRace - 1;
			}

			return cfg;
		}

		public MainsProgressionState? State()
		{
			return state;
		}
		public MainsProgressionConfig Cfg()
		{
			return cfg!.Clone();
		}
		public int NumMains()
		{
			return Go.Len(state!.Mains);
		}

		/// <summary>
		/// A saved Seeding value overrides the global PhotoSeed, so a rehydrated main keeps the
		/// mode it was built with. Photo seeding applies only to a roster of exactly 16.
		/// </summary>
		internal QualConfig PerMainCfg(MainState ms, List<string> roster)
		{
			var photo = cfg!.PhotoSeed;
			if (!string.IsNullOrEmpty(ms.Seeding))
			{
				photo = ms.Seeding == "photo";
			}
			return new QualConfig
			{
				PilotNames = Go.Copy(roster),
				CTA = CTAForMain(cfg, ms.Label),
				AceWinsRequired = cfg.AceWinsRequired,
				PhotoSeed = photo && Go.Len(roster) == 16,
				PilotsPerRace = cfg.PilotsPerRace,
				Advance = cfg.Advance,
				Seats = SeatsFor(ms.Label)
			};
		}
		
		/// <summary>
		/// Only a main that receives no bump, which is the last main, can be photo seeded.
		/// </summary>
		bool PhotoSeedFor(int idx)
		{
			return cfg!.PhotoSeed && !ReceivesBump(idx);
		}

		// A main receives a bump when it isn't the top main, M > 1, bumpUp > 0.
		public static bool MainReceivesBump(int idx, int numMains, int bumpUp)
		{
			return numMains > 1 && bumpUp > 0 && idx < numMains - 1;
		}

		bool ReceivesBump(int idx)
		{
			return MainReceivesBump(idx, Go.Len(state!.Mains), cfg!.BumpUp);
		}
		/// <summary>
		/// The last main gets PilotsPerMain seats when there are two or more mains. Returning 0
		/// lets QualConfig.SeatsResolved fall back to the roster size.
		/// </summary>
		int SeatsFor(string label)
		{
			if (state == null || Go.Len(state.Mains) < 2)
			{
				return 0;
			}
			var top = state.Mains[state.Mains.Count - 1].Label;
			if (label == top)
			{
				return cfg!.PilotsPerMain;
			}
			return 0;
		}
		/// <summary>
		/// The roster, Built flag and state are recorded only after Qual.New succeeds. A failed
		/// build leaves the main unbuilt but with its Seeding already changed.
		/// </summary>
		void BuildMain(int idx, List<string> roster)
		{
			var ms = state!.Mains[idx];
			ms.Seeding = "snake";
			if (PhotoSeedFor(idx))
			{
				ms.Seeding = "photo";
			}
			Qual qual;
			try
			{
				qual = BracketEngine.Qual.New(PerMainCfg(ms, roster));
			}
			catch (BracketException e)
			{
				throw new BracketException("mainsbracket: build main " + ms.Label + ": " + e.Message);
			}
			ms.Roster = Go.Copy(roster);
			ms.Built = true;
			ms.State = qual.State();
			quals![ms.Label] = qual;
		}
		/// <summary>
		/// Returns the main to its resident-only roster and drops its Qual, so a later bump can
		/// build it afresh.
		/// </summary>
		void TeardownMain(int idx)
		{
			var ms = state!.Mains[idx];
			ms.Built = false;
			ms.State = null;
			ms.Seeding = "";
			ms.Roster = ResidentsOf(cfg!, idx);
			quals!.Remove(ms.Label);
		}
		/// <summary>
		/// Example: 40 pilots, 16 per main, bump 4 gives perMain 12. The cumulative count goes 16,
		/// 28, 40, which gives 3 mains.
		/// </summary>
		internal static int MainCount(int pilotCount, int pilotsPerMain, int bumpUp)
		{
			if (pilotCount <= pilotsPerMain)
			{
				return 1;
			}
			var perMain = pilotsPerMain - bumpUp;
			var M = 1;
			var cumulative = pilotsPerMain;
			while (cumulative < pilotCount)
			{
				M++;
				cumulative += perMain;
			}
			return M;
		}
		internal static List<string> MainLabels(int n)
		{
			if (n > 26)
			{
				n = 26;
			}
			var outp = new List<string>();
			for (var i = 0; i < n; i++)
			{
				outp.Add(((char)('A' + i)).ToString());
			}
			return outp;
		}
		/// <summary>
		/// Continuing the example above, A gets names 0 to 11, B gets 12 to 23, and C, the last
		/// main, gets the remaining 16 (24 to 39). The size is clipped so the range never runs past
		/// the name list.
		/// </summary>
		internal static void ResidentRosters(MainsProgressionConfig cfg, out Dictionary<string, List<string>> output, out List<string> labels)
		{
			var n = Go.Len(cfg.PilotNames);
			var M = MainCount(n, cfg.PilotsPerMain, cfg.BumpUp);
			if (M > 26)
			{
				throw new BracketException("mainsbracket: too many mains (max 26)");
			}
			labels = MainLabels(M);
			output = new Dictionary<string, List<string>>();
			if (M == 1)
			{
				output[labels[0]] = Go.Copy(cfg.PilotNames);
				return;
			}
			var cumulative = 0;
			for (var i = 0; i < M; i++)
			{
				var size = ResidentSize(cfg, i, M);
				if (cumulative + size > n)
				{
					size = n - cumulative;
				}
				output[labels[i]] = Go.Copy(cfg.PilotNames.GetRange(cumulative, size));
				cumulative += size;
			}
		}

		internal static int ResidentSize(MainsProgressionConfig cfg, int i, int M)
		{
			if (M == 1)
			{
				return Go.Len(cfg.PilotNames);
			}
			var perMain = cfg.PilotsPerMain - cfg.BumpUp;
			if (i == M - 1)
			{
				// The last main takes everything left after the fixed-size mains before it.
				return Go.Len(cfg.PilotNames) - (M - 1) * perMain;
			}
			return perMain;
		}

		/// <summary>
		/// Recomputed from cfg on each call rather than stored. Returns null when the split fails
		/// or the index is out of range.
		/// </summary>
		internal static List<string>? ResidentsOf(MainsProgressionConfig cfg, int idx)
		{
			Dictionary<string, List<string>> rosters;
			List<string> labels;
			try
			{
				ResidentRosters(cfg, out rosters, out labels);
			}
			catch (BracketException)
			{
				return null;
			}
			if (idx < 0 || idx >= labels.Count)
			{
				return null;
			}
			return rosters[labels[idx]];
		}
		/// <summary>
		/// An id with no separator yields an empty label, which matches no main.
		/// </summary>
		public static void SplitRaceID(string id, out string label, out string inner)
		{
			var i = id.IndexOf(IdSep, StringComparison.Ordinal);
			if (i >= 0)
			{
				label = id[..i];
				inner = id[(i + IdSep.Length)..];
			}
			else
			{
				label = "";
				inner = id;
			}
		}
		
		internal int IndexOf(string label)
		{
			for (var i = 0; i < Go.Len(state!.Mains); i++)
			{
				if (state.Mains[i].Label == label)
				{
					return i;
				}
			}
			return -1;
		}
		Qual? QualOf(string label)
		{
			if (label != null && quals!.TryGetValue(label, out var q))
			{
				return q;
			}
			return null;
		}
		/// <summary>
		/// Bumping is triggered only when the main's completion changes from false to true on this
		/// placement. Re-applying placements to a main that is already complete does not rebuild
		/// the main it feeds.
		/// </summary>
		public void ApplyPlacement(string prefixedId, IList<string> placement)
		{
			SplitRaceID(prefixedId, out var label, out var inner);
			var q = QualOf(label) ?? throw new BracketException("mainsbracket: main " + Go.Quote(label) + " not in play");
			var was = q.IsComplete();
			q.ApplyPlacement(inner, placement);
			state!.Mains[IndexOf(label)].State = q.State();
			if (!was && q.IsComplete())
			{
				BumpInto(IndexOf(label));
			}
		}
		/// <summary>
		/// Does nothing for main 0 or when the target main is already built. A build error is
		/// swallowed, which leaves the target unbuilt.
		/// </summary>
		void BumpInto(int idx)
		{
			if (idx <= 0)
			{
				return;
			}
			var below = idx - 1;
			if (state!.Mains[below].Built)
			{
				return;
			}
			var bump = BumpSet(idx);
			var roster = ResidentsOf(cfg!, below);
			var roster2 = Go.Append(Go.Copy(roster), (IEnumerable<string>)bump!);
			try
			{
				BuildMain(below, roster2);
			}
			catch (BracketException)
			{
			}
		}
		/// <summary>
		/// Takes the first BumpUp qualifiers in the Qual's order, then reorders them by original
		/// seed. For example, qualifiers with seeds 30, 27 and 35 arrive as 27, 30, 35.
		/// </summary>
		List<string>? BumpSet(int idx)
		{
			var q = QualOf(state!.Mains[idx].Label);
			if (q == null)
			{
				return null;
			}
			var top = q.Qualified();
			if (Go.Len(top) > cfg!.BumpUp)
			{
				top = top.GetRange(0, cfg.BumpUp);
			}
			var outp = Go.Copy(top);
			if (outp != null)
			{
				// Pilots missing from the seed map count as seed 0 and sort first.
				Go.SortStable(outp, (a, b) => SeedOfPilot(a) < SeedOfPilot(b));
			}
			return outp;
		}
		int SeedOfPilot(string p)
		{
			if (p != null && seed!.TryGetValue(p, out var v))
			{
				return v;
			}
			return 0;
		}
		/// <summary>
		/// An edit to a completed main would change its bump set, so it is refused once the main it
		/// feeds has any completed race.
		/// </summary>
		public bool CanEditRace(string prefixedId, out string reason)
		{
			SplitRaceID(prefixedId, out var label, out var inner);
			var q = QualOf(label);
			if (q == null)
			{
				reason = "main not in play";
				return false;
			}
			if (!q.CanEditRace(inner, out reason))
			{
				return false;
			}
			var idx = IndexOf(label);
			if (idx > 0 && q.IsComplete())
			{
				var below = QualOf(state!.Mains[idx - 1].Label);
				if (below != null && HasStarted(below.State()))
				{
					reason = "the " + state.Mains[idx - 1].Label + " Main has already started — reset it first";
					return false;
				}
			}
			reason = "";
			return true;
		}
		public void EditRace(string prefixedId, IList<string> placement)
		{
			if (!CanEditRace(prefixedId, out var reason))
			{
				throw new BracketException("mainsbracket: " + reason);
			}
			SplitRaceID(prefixedId, out var label, out var inner);
			var q = QualOf(label)!;
			var idx = IndexOf(label);
			List<string>? prev = null;
			// Captures the bump set from before the edit so ReconcileAbove can tell whether it
			// changed.
			if (q.IsComplete())
			{
				prev = BumpSet(idx);
			}
			q.EditRace(inner, placement);
			state!.Mains[idx].State = q.State();
			ReconcileAbove(idx, prev);
		}
		public void ResetRace(string prefixedId)
		{
			if (!CanEditRace(prefixedId, out var reason))
			{
				throw new BracketException("mainsbracket: " + reason);
			}
			SplitRaceID(prefixedId, out var label, out var inner);
			var q = QualOf(label)!;
			var idx = IndexOf(label);
			List<string>? prev = null;
			if (q.IsComplete())
			{
				prev = BumpSet(idx);
			}
			q.ResetRace(inner);
			state!.Mains[idx].State = q.State();
			ReconcileAbove(idx, prev);
		}
		/// <summary>
		/// Walks down through the indices to 0. A complete main rebuilds the next lower main,
		/// unless that main is already built with an identical bump set. An incomplete main tears
		/// the next lower main down. Each deeper level is passed null as its previous set.
		/// </summary>
		void ReconcileAbove(int idx, List<string>? prevBump)
		{
			if (idx <= 0)
			{
				return;
			}
			var below = idx - 1;
			var q = QualOf(state!.Mains[idx].Label);
			if (q == null)
			{
				return;
			}
			if (q.IsComplete())
			{
				var now = BumpSet(idx);
				if (state.Mains[below].Built && Go.SameSlice(prevBump, now))
				{
					return;
				}
				var roster = ResidentsOf(cfg!, below);
				var roster2 = Go.Append(Go.Copy(roster), (IEnumerable<string>)now!);
				try
				{
					BuildMain(below, roster2);
				}
				catch (BracketException)
				{
				}
			}
			else if (state.Mains[below].Built)
			{
				TeardownMain(below);
			}
			ReconcileAbove(below, null);
		}
		public bool IsComplete()
		{
			foreach (var ms in Go.Iter(state!.Mains))
			{
				var q = QualOf(ms.Label);
				if (q == null || !q.IsComplete())
				{
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Only main 0's first qualifier can be champion. The result stays empty until that main is
		/// complete.
		/// </summary>
		public string Champion()
		{
			if (Go.Len(state!.Mains) == 0)
			{
				return "";
			}
			var top = QualOf(state.Mains[0].Label);
			if (top == null || !top.IsComplete())
			{
				return "";
			}
			var q = top.Qualified();
			if (Go.Len(q) > 0)
			{
				return q[0];
			}
			return "";
		}
		/// <summary>
		/// Each pilot is assigned to the lowest-index main whose roster holds them. A bumped pilot
		/// is therefore ranked in the main they reached and skipped in their resident main. Rows
		/// are ordered by main index, then by rank within the main.
		/// </summary>
		public List<RankRow> Ranking()
		{
			var startMain = new Dictionary<string, int>();
			for (var i = 0; i < Go.Len(state!.Mains); i++)
			{
				foreach (var p in Go.Iter(state.Mains[i].Roster))
				{
					if (!startMain.ContainsKey(p))
					{
						startMain[p] = i;
					}
				}
			}
			List<RankRow>? rows = null;
			for (var mi = 0; mi < Go.Len(state!.Mains); mi++)
			{
				var ms = state.Mains[mi];
				var n = 0;
				foreach (var pilot in MainRanking(ms))
				{
					int idx;
					if (!startMain.TryGetValue(pilot, out idx))
					{
						idx = 0;
					}
					if (idx != mi)
					{
						continue;
					}
					n++;
					rows = Go.Append(rows, new RankRow
					{
						Pilot = pilot,
						Main = ms.Label,
						MainRank = n
					});
				}
			}
			return rows!;
		}
		/// <summary>
		/// An incomplete or unbuilt main ranks its roster by seed. A complete one uses the Qual
		/// ranking, drops duplicates, and appends any roster pilots that the ranking omits.
		/// </summary>
		List<string> MainRanking(MainState ms)
		{
			var res = ms.Roster;
			var q = QualOf(ms.Label);
			if (q == null || !q.IsComplete())
			{
				var outp0 = new List<string>(Go.Iter(res));
				Go.SortStable(outp0, (a, b) => SeedOfPilot(a) < SeedOfPilot(b));
				return outp0;
			}
			var qranking = q.Ranking();
			var seen = new HashSet<string>();
			var outp = new List<string>();
			foreach (var p in qranking)
			{
				if (!seen.Contains(p))
				{
					outp.Add(p);
					seen.Add(p);
				}
			}
			foreach (var p in Go.Iter(res))
			{
				if (!seen.Contains(p))
				{
					outp.Add(p);
					seen.Add(p);
				}
			}
			return outp;
		}
		/// <summary>
		/// BumpFrom names the main at the next index, whose qualifiers feed this one. It is empty
		/// for the last main.
		/// </summary>
		public List<MainView> MainViews()
		{
			var outp = new List<MainView>();
			for (var i = 0; i < Go.Len(state!.Mains); i++)
			{
				var ms = state.Mains[i];
				var below = "";
				if (i < state.Mains.Count - 1)
				{
					below = state.Mains[i + 1].Label;
				}
				var q = QualOf(ms.Label);
				var complete = q != null && q.IsComplete();
				outp.Add(new MainView
				{
					Label = ms.Label,
					Built = ms.Built,
					Complete = complete,
					Roster = Go.Copy(ms.Roster),
					Residents = Go.Len(ResidentsOf(cfg!, i)),
					BumpFrom = below,
					Qual = q
				});
			}
			return outp;
		}
		public Qual? Qual(string label)
		{
			return QualOf(label);
		}
		/// <summary>
		/// Plays a fresh copy built from cfg: each step takes an open race and finishes it in seed
		/// order. This instance is left untouched, and its own state is returned if the build
		/// fails. The 20000 guard caps the loop.
		/// </summary>
		public MainsProgressionState? Simulate()
		{
			Mains m;
			try
			{
				m = New(cfg!);
			}
			catch (BracketException)
			{
				return state;
			}
			for (var guard = 0; guard < 20000; guard++)
			{
				if (!m.NextSeedsWinRace(out var lbl, out var inner, out var seeds))
				{
					break;
				}
				try
				{
					m.ApplyPlacement(lbl + IdSep + inner, seeds!);
				}
				catch (BracketException)
				{
					break;
				}
			}
			return m.state;
		}
		/// <summary>
		/// Picks the lowest-round race that is not complete or void and has pilots, across all
		/// built mains. Ties keep the earliest main and race found, because the comparison is
		/// strict.
		/// </summary>
		internal bool NextSeedsWinRace(out string label, out string inner, out List<string>? order)
		{
			var bestLabel = "";
			Race? best = null;
			foreach (var ms in Go.Iter(state!.Mains))
			{
				var q = QualOf(ms.Label);
				if (q == null)
				{
					continue;
				}
				foreach (var r in Go.Iter(q.State().Races))
				{
					if (r.IsComplete || r.IsVoid || Go.Len(r.Pilots) == 0)
					{
						continue;
					}
					if (best == null || r.Round < best.Round)
					{
						best = r;
						bestLabel = ms.Label;
					}
				}
			}
			if (best == null)
			{
				label = "";
				inner = "";
				order = null;
				return false;
			}
			order = new List<string>(best.Pilots);
			Go.SortStable(order, (a, b) => SeedOfPilot(a) < SeedOfPilot(b));
			label = bestLabel;
			inner = best.Id;
			return true;
		}
		/// <summary>
		/// A bracket counts as started once any race is complete.
		/// </summary>
		static bool HasStarted(BracketState? st)
		{
			if (st == null)
			{
				return false;
			}
			foreach (var r in Go.Iter(st.Races))
			{
				if (r.IsComplete)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Drops blank or whitespace-only names but keeps kept names untrimmed.
		/// </summary>
		internal static List<string> TrimNames(List<string> names)
		{
			var outp = new List<string>();
			foreach (var n in Go.Iter(names))
			{
				if (Go.TrimSpace(n) != "")
				{
					outp.Add(n);
				}
			}
			return outp;
		}
		/// <summary>
		/// A duplicate name keeps the index of its last occurrence.
		/// </summary>
		static Dictionary<string, int> SeedMap(List<string> names)
		{
			var outp = new Dictionary<string, int>();
			for (var i = 0; i < Go.Len(names); i++)
			{
				outp[names[i]] = i;
			}
			return outp;
		}
	}
}
