// Stand-in for the host program's Composition drawing, input and platform pieces: the Drawer
// (a SpriteBatch), mouse events, and PlatformTools with its text renderer.
using Composition.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Composition
{
    public class Drawer
    {
        private readonly SpriteBatch spriteBatch;

        public GraphicsDevice GraphicsDevice { get; }

        public Drawer(GraphicsDevice graphicsDevice)
        {
            GraphicsDevice = graphicsDevice;
            spriteBatch = new SpriteBatch(graphicsDevice);
        }

        public void Begin() => spriteBatch.Begin();

        public void End() => spriteBatch.End();

        public void Draw(Texture2D texture, Rectangle source, Rectangle destination, Color tint, float alpha) =>
            spriteBatch.Draw(texture, destination, source, tint * alpha);
    }

    public class PlatformTools
    {
        /// <summary>Where the program keeps its own files (theme, profiles, images).</summary>
        public DirectoryInfo WorkingDirectory { get; }
        /// <summary>The extension of this platform's installers.</summary>
        public string InstallerExtension { get; }

        public PlatformTools() : this(new DirectoryInfo(Directory.GetCurrentDirectory()), ".deb") { }

        public PlatformTools(DirectoryInfo workingDirectory, string installerExtension)
        {
            WorkingDirectory = workingDirectory;
            InstallerExtension = installerExtension;
        }

        /// <summary>Text is drawn by the host renderer, which is not here; this one draws nothing.</summary>
        public virtual ITextRenderer CreateTextRenderer() => new PlainTextRenderer();
    }
}

namespace Composition.Text
{
    public interface ITextRenderer : IDisposable
    {
    }

    /// <summary>Stand-in text renderer: holds no font and draws nothing.</summary>
    public class PlainTextRenderer : ITextRenderer
    {
        public void Dispose() { }
    }
}

namespace Composition.Input
{
    public class MouseInputEvent
    {
        public Point Position { get; }
        public Point OldPosition { get; }

        public MouseInputEvent(Point position, Point oldPosition)
        {
            Position = position;
            OldPosition = oldPosition;
        }

        public MouseInputEvent(MouseInputEvent source, Point position, Point oldPosition) : this(position, oldPosition) { }
    }
}
