// Stand-in for the host program's settings: plain objects, each saved as JSON in the data
// directory's settings folder and offered to the API as a settings group.
using System.ComponentModel;
using Melraren;
using Newtonsoft.Json;

namespace HostProgram
{
    /// <summary>Marks a setting that takes effect only after the event is reloaded.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NeedsRestartAttribute : Attribute { }

    public class GeneralSettings
    {
        [Category("Race"), DisplayName("Video check before the start")]
        public bool AutoRaceStartVideoCheck { get; set; }

        [Category("Auto runner")]
        public bool AutoRunner { get; set; }

        [Category("Auto runner")]
        public int TimeBetweenRacesSeconds { get; set; } = 120;

        [Category("HTTP server"), DisplayName("HTTP Server race controls enabled"), NeedsRestart]
        public bool RaceControl { get; set; } = true;
    }

    public class WebsiteSettings
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class Settings
    {
        private readonly string directory;

        public GeneralSettings General { get; }
        public WebsiteSettings Website { get; }

        public Settings(string dataDirectory)
        {
            directory = Path.Combine(dataDirectory, "settings");
            General = Load<GeneralSettings>();
            Website = Load<WebsiteSettings>();
        }

        private string File(Type type) => Path.Combine(directory, type.Name + ".json");

        private T Load<T>() where T : new() =>
            System.IO.File.Exists(File(typeof(T))) ? JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(File(typeof(T)))) : new T();

        private void Save(object settings)
        {
            Directory.CreateDirectory(directory);
            System.IO.File.WriteAllText(File(settings.GetType()), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        public IEnumerable<AppSettingsGroup> Groups => new[]
        {
            Group("General", "Race, auto runner and HTTP server", General),
            Group("Website", "Login to the race website", Website),
        };

        private AppSettingsGroup Group(string name, string summary, object settings) => new AppSettingsGroup
        {
            Name = name,
            Summary = summary,
            Type = settings.GetType(),
            Load = () => settings,
            Save = Save,
            NeedsRestart = p => p.IsDefined(typeof(NeedsRestartAttribute), false),
        };
    }
}
