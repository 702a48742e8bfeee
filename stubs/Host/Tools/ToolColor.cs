// Stand-in for the host program's Tools colours and background work.
using Microsoft.Xna.Framework;

namespace Tools
{
    /// <summary>A theme colour, as the drawing code takes it.</summary>
    public class ToolColor
    {
        public Color XNA { get; }

        public ToolColor(Color color) { XNA = color; }
    }

    /// <summary>Work done off the UI thread, one item after another.</summary>
    public static class Background
    {
        private static readonly WorkQueue queue = new WorkQueue("Background");

        public static void Enqueue(string label, Action work) => queue.Enqueue(label, work);

        /// <summary>Nothing is queued or running.</summary>
        public static bool Idle => queue.Pending == 0 && queue.Current == null;
    }
}
