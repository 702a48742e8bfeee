// Stand-in for the host program's OBS remote control. No OBS runs here: the connection keeps its
// config (saved as ObsConfig.json in the data directory) and records each scene switch, filter
// change and hotkey in its state and in the OBS log.
using Melraren;
using Newtonsoft.Json;
using Tools;

namespace HostProgram
{
    public class ObsConnection
    {
        public const string Masked = "********";
        public static readonly string[] Actions = { "scene", "filter", "hotkeyName", "hotkeySequence" };

        private readonly string file;
        private readonly HashSet<string> scenes = new HashSet<string>();
        private readonly HashSet<string> hotkeys = new HashSet<string>();
        private readonly Dictionary<(string Source, string Filter), bool> filters = new Dictionary<(string, string), bool>();
        private AppObsConfig config;

        public bool Connected { get; private set; }
        public bool Active { get; set; } = true;
        public string ProgramScene { get; private set; }
        public IReadOnlyDictionary<(string Source, string Filter), bool> Filters => filters;

        public ObsConnection(string dataDirectory)
        {
            file = Path.Combine(dataDirectory, "ObsConfig.json");
            config = File.Exists(file) ? JsonConvert.DeserializeObject<AppObsConfig>(File.ReadAllText(file)) : new AppObsConfig { Host = "localhost", Port = 4455 };
            config.Rules ??= new List<AppObsRule>();
            Reconnect();
        }

        public bool Enabled => config.Enabled;

        public void Reconnect()
        {
            Connected = config.Enabled && !string.IsNullOrEmpty(config.Host) && config.Port > 0;
            Logger.OBS.Log(this, Connected ? "connected to " + config.Host + ":" + config.Port : "not connected");
        }

        /// <summary>The config with the password masked.</summary>
        public AppObsConfig GetConfig() => new AppObsConfig
        {
            Enabled = config.Enabled, Host = config.Host, Port = config.Port,
            Password = string.IsNullOrEmpty(config.Password) ? null : Masked,
            Rules = config.Rules.ToList(),
        };

        /// <summary>Checks, saves and applies the config; a null or masked password keeps the saved one.</summary>
        public void SetConfig(AppObsConfig value, IEnumerable<string> triggers)
        {
            var rules = value.Rules ?? new List<AppObsRule>();
            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                string problem = rule == null ? "is empty"
                    : !triggers.Contains(rule.Trigger, StringComparer.OrdinalIgnoreCase) ? "has an unknown trigger '" + rule.Trigger + "'"
                    : !Actions.Contains(rule.Action) ? "action must be one of " + string.Join(", ", Actions)
                    : rule.Action == "scene" && string.IsNullOrWhiteSpace(rule.Scene) ? "needs a scene"
                    : rule.Action == "filter" && (string.IsNullOrWhiteSpace(rule.Source) || string.IsNullOrWhiteSpace(rule.Filter)) ? "needs a source and a filter"
                    : rule.Action.StartsWith("hotkey") && string.IsNullOrWhiteSpace(rule.Hotkey) ? "needs a hotkey"
                    : null;
                if (problem != null) throw new ArgumentException("rule " + (i + 1) + " " + problem);
            }
            string password = value.Password == null || value.Password == Masked ? config.Password : value.Password;
            config = new AppObsConfig { Enabled = value.Enabled, Host = value.Host, Port = value.Port, Password = password, Rules = rules };
            File.WriteAllText(file, JsonConvert.SerializeObject(config, Formatting.Indented));
            Reconnect();
        }

        /// <summary>What OBS holds: the scenes, sources, filters and hotkeys named in the rules or used since.</summary>
        public string[] List(string what)
        {
            var rules = config.Rules;
            IEnumerable<string> items = what switch
            {
                "scenes" => rules.Select(r => r.Scene).Concat(scenes),
                "sources" => rules.Select(r => r.Source).Concat(filters.Keys.Select(k => k.Source)),
                "filters" => rules.Select(r => r.Filter).Concat(filters.Keys.Select(k => k.Filter)),
                _ => rules.Where(r => r.Action == "hotkeyName").Select(r => r.Hotkey).Concat(hotkeys),
            };
            return items.Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x).ToArray();
        }

        public void SetScene(string scene)
        {
            ProgramScene = scene;
            scenes.Add(scene);
            Logger.OBS.Log(this, "scene " + scene);
        }

        public void SourceFilter(string source, string filter, bool enabled)
        {
            filters[(source, filter)] = enabled;
            Logger.OBS.Log(this, "filter " + source + "/" + filter + (enabled ? " on" : " off"));
        }

        public void Hotkey(string name, string modifiers = null)
        {
            hotkeys.Add(name);
            Logger.OBS.Log(this, "hotkey " + (string.IsNullOrEmpty(modifiers) ? "" : modifiers + "+") + name);
        }

        /// <summary>Runs every rule set up for the trigger, while OBS is connected and not paused.</summary>
        public void Trigger(string trigger)
        {
            if (!Connected || !Active) return;
            Logger.OBS.Log(this, "trigger " + trigger);
            foreach (var rule in config.Rules.Where(r => string.Equals(r.Trigger, trigger, StringComparison.OrdinalIgnoreCase)))
            {
                switch (rule.Action)
                {
                    case "scene": SetScene(rule.Scene); break;
                    case "filter": SourceFilter(rule.Source, rule.Filter, rule.Enable ?? true); break;
                    default: Hotkey(rule.Hotkey, rule.Modifiers); break;
                }
            }
        }
    }
}
