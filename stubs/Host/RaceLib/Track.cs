// Stand-in for the host program's RaceLib track model: track elements and the flight path
// flown through them, split into coloured sectors.
using Microsoft.Xna.Framework;
using Tools;

namespace RaceLib
{
    public class TrackElement
    {
        public enum ElementTypes { Gate, Banner, Dive, Cone }

        public ElementTypes ElementType { get; set; }
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; } = Quaternion.Identity;

        /// <summary>Where the flight path passes the element: through a gate's opening, over a dive.</summary>
        public Vector3 PathPoint => Position + Vector3.Up * (ElementType == ElementTypes.Dive ? 3 : 1);
    }

    public class Sector
    {
        public float Length { get; set; }
        public Color Color { get; set; }

        public static string LengthHuman(Units units, float length) =>
            units == Units.Imperial ? (length * 3.28084f).ToString("0.0") + " ft" : length.ToString("0.0") + " m";
    }

    /// <summary>The line flown through the track elements in order; a new sector starts at every gate after the first.</summary>
    public class TrackFlightPath
    {
        private static readonly Color[] colors = { Color.Red, Color.Lime, Color.DodgerBlue, Color.Yellow, Color.Magenta, Color.Cyan };
        private Spline3D spline = new Spline3D(new Vector3[0]);

        public Sector[] Sectors { get; private set; } = new Sector[0];
        public float Length => spline.Length;

        public void SetTrackElements(IEnumerable<TrackElement> elements)
        {
            var list = elements.ToList();
            spline = new Spline3D(list.Select(e => e.PathPoint));
            var starts = new List<float> { 0 };
            for (int i = 1; i < list.Count; i++)
                if (list[i].ElementType == TrackElement.ElementTypes.Gate) starts.Add(spline.DistanceOf(i));
            starts.Add(Length);
            Sectors = starts.Zip(starts.Skip(1), (from, to) => to - from).Where(l => l > 0)
                .Select((l, i) => new Sector { Length = l, Color = colors[i % colors.Length] }).ToArray();
        }

        public Vector3 GetPoint(float distance) => spline.Evaluate(distance);

        public Vector3 GetTangent(float distance)
        {
            const float step = 0.05f;
            float from = Math.Max(0, distance - step), to = Math.Min(Length, distance + step);
            return spline.Evaluate(to) - spline.Evaluate(from);
        }

        public float GetDistance(Vector3 position) => spline.Nearest(position);
    }
}
