// Stand-in for the host program's look and settings: the theme's colours and the general and
// application-profile settings the game starts from.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Tools;

namespace UI
{
    public class Theme
    {
        public class ControlColors
        {
            public ToolColor Text { get; set; }
            public ToolColor Foreground { get; set; }
        }

        public static Theme Current { get; private set; } = new Theme("Default");

        public string Name { get; }
        public ControlColors RightControls { get; } = new ControlColors { Text = new ToolColor(Color.White), Foreground = new ToolColor(Color.DimGray) };
        public ToolColor Hover { get; } = new ToolColor(Color.SteelBlue);

        private Theme(string name) { Name = name; }

        /// <summary>Makes the named theme current; the stand-in has one look whatever the theme folder holds.</summary>
        public static void Initialise(GraphicsDevice graphicsDevice, DirectoryInfo workingDirectory, string name) => Current = new Theme(name);
    }

    public class GeneralSettings
    {
        public static GeneralSettings Instance { get; set; } = new GeneralSettings();

        /// <summary>The user profile to use.</summary>
        public string Profile { get; set; } = "Default";
    }

    public class ApplicationProfileSettings
    {
        public static ApplicationProfileSettings Instance { get; set; } = new ApplicationProfileSettings();

        /// <summary>Where the event databases go, under the data directory.</summary>
        public string EventStorageDirectory { get; set; } = "events";
    }
}
