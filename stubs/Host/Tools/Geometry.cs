// Stand-in for the host program's Tools geometry: RectangleF, Size and Spline3D.
using Microsoft.Xna.Framework;

namespace Tools
{
    public struct Size
    {
        public int Width;
        public int Height;

        public Size(int width, int height) { Width = width; Height = height; }
    }

    public struct RectangleF
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }

        public RectangleF(Point position, Size size) : this(position.X, position.Y, size.Width, size.Height) { }

        public float Right => X + Width;
        public float Bottom => Y + Height;

        public Rectangle ToRectangle() => new Rectangle((int)X, (int)Y, (int)Width, (int)Height);

        public override string ToString() => $"{{X:{X} Y:{Y} Width:{Width} Height:{Height}}}";
    }

    /// <summary>
    /// A Catmull-Rom spline through its points, evaluated by distance along it: the curve is
    /// sampled finely and the samples' running length maps a distance to a point.
    /// </summary>
    public class Spline3D
    {
        private const int SamplesPerSegment = 32;
        private readonly Vector3[] samples;
        private readonly float[] distances;

        public float Length { get; }

        public Spline3D(IEnumerable<Vector3> points)
        {
            var p = points.ToArray();
            if (p.Length == 0) p = new[] { Vector3.Zero };
            var list = new List<Vector3> { p[0] };
            for (int i = 0; i + 1 < p.Length; i++)
            {
                Vector3 before = p[Math.Max(0, i - 1)], after = p[Math.Min(p.Length - 1, i + 2)];
                for (int s = 1; s <= SamplesPerSegment; s++)
                    list.Add(Vector3.CatmullRom(before, p[i], p[i + 1], after, (float)s / SamplesPerSegment));
            }
            samples = list.ToArray();
            distances = new float[samples.Length];
            for (int i = 1; i < samples.Length; i++)
                distances[i] = distances[i - 1] + Vector3.Distance(samples[i - 1], samples[i]);
            Length = distances[^1];
        }

        /// <summary>The point at that distance along the spline, clamped to its ends.</summary>
        public Vector3 Evaluate(float distance)
        {
            distance = MathHelper.Clamp(distance, 0, Length);
            int i = Array.BinarySearch(distances, distance);
            if (i >= 0) return samples[i];
            i = ~i;
            float span = distances[i] - distances[i - 1];
            return Vector3.Lerp(samples[i - 1], samples[i], span > 0 ? (distance - distances[i - 1]) / span : 0);
        }

        /// <summary>The distance along the spline at which it passes the index-th of its points.</summary>
        public float DistanceOf(int index) => distances[Math.Min(index * SamplesPerSegment, distances.Length - 1)];

        /// <summary>The distance along the spline of the point nearest to the position.</summary>
        public float Nearest(Vector3 position)
        {
            int best = 0;
            for (int i = 1; i < samples.Length; i++)
                if (Vector3.DistanceSquared(samples[i], position) < Vector3.DistanceSquared(samples[best], position)) best = i;
            return distances[best];
        }
    }
}
