/*
 * Wraps a RaceLib TrackFlightPath as a scene entity and fills it with children that visualise the
 * path: colored arrows along each sector and cones on the ground beneath it. Point, tangent,
 * distance and length queries pass straight through to the wrapped path. After SetTrackElements
 * swaps in a new path, AddPath and AddCones must be called again to rebuild the children. AddPath
 * removes any cones, so AddCones must come after it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using RaceLib;

namespace ThreeDee.Entities {
    public class FlightPathEntity : Entity {
        public TrackFlightPath TrackFlightPath { get; private set; }

        public float Length {
            get {
                return TrackFlightPath.Length;
            }
        }

        public GraphicsDevice GraphicsDevice { get; private set; }

        public ContentManager ContentManager { get; private set; }

        public Sector[] Sectors {
            get {
                return TrackFlightPath.Sectors;
            }
        }

        public FlightPathEntity(GraphicsDevice graphicsDevice, ContentManager contentManager, TrackFlightPath trackFlightPath) : base() {
            ContentManager = contentManager;
            GraphicsDevice = graphicsDevice;
            children = new System.Collections.Generic.List<Entity>();
            TrackFlightPath = trackFlightPath;
        }

        public void SetTrackElements(System.Collections.Generic.IEnumerable<Entities.TrackElement> trackElements) {
            // With no elements, the current path is kept as it is.
            if (!trackElements.Any()) {
                return;
            }

            TrackFlightPath = new TrackFlightPath();
            TrackFlightPath.SetTrackElements(trackElements.Select(r => r.GetRaceLibTrackElement()));
        }

        public void AddPath() {
            ClearDisposeChildren();

            var distanceIncrement = 1f;
            var sectorStart = 0f;
            foreach (Sector s in this.Sectors) {
                float length = s.Length;
                var sectorEnd = sectorStart + length;

                // Places one arrow per unit of distance from the sector's start. For a sector of
                // length 3.5 starting at 0, arrows sit at 0, 1, 2 and 3, and the next sector
                // starts at 3.5.
                for (float i = sectorStart; i < sectorEnd; i += distanceIncrement) {
                    var point = TrackFlightPath.GetPoint(i);
                    var tangent = TrackFlightPath.GetTangent(i);
                    tangent.Normalize();

                    var arrow = new Arrow(GraphicsDevice, s.Color);
                    // Turns forward onto the tangent. A tangent straight ahead keeps the default
                    // facing; one straight back has no cross product and turns half about up.
                    var axis = Vector3.Cross(Vector3.Forward, tangent);
                    // The dot product is clamped so rounding cannot push Acos outside its domain.
                    var product = MathHelper.Clamp(Vector3.Dot(Vector3.Forward, tangent), -1, 1);
                    if (axis == Vector3.Zero && product < 0) {
                        axis = Vector3.Up;
                    }
                    // For a tangent pointing straight ahead, the axis stays zero and the arrow
                    // keeps its identity rotation.
                    if (axis != Vector3.Zero) {
                        axis.Normalize();
                        arrow.Transform = Matrix.CreateFromAxisAngle(axis, (float)Math.Acos(product));
                    }
                    // Position is set after the rotation, because assigning Transform above would
                    // otherwise wipe it.
                    arrow.Position = point;

                    AddChild(arrow);
                }

                sectorStart += s.Length;
            }
        }

        public void AddCones() {
            Cone[] existing;
            // Cones are taken out under the lock and disposed after the lock is released, while
            // other children such as arrows stay.
            lock (children) {
                existing = children.OfType<Cone>().ToArray();
                children.RemoveAll(t => existing.Contains(t));
            }
            foreach (var c in existing) {
                c.Dispose();
            }

            // Places one cone every 2 units, flattened to Y = 0. For a length of 7.5, cones go at
            // 0, 2, 4 and 6.
            for (int i = 0; i < Length; i += 2) {
                var p = GetPoint(i);
                p.Y = 0;
                AddChild(new Entities.Cone(ContentManager) { Position = p });
            }
        }

        public Vector3 GetPoint(float distance) {
            return TrackFlightPath.GetPoint(distance);
        }

        public Vector3 GetTangent(float distance) {
            return TrackFlightPath.GetTangent(distance);
        }

        public float GetDistance(Vector3 position) {
            return TrackFlightPath.GetDistance(position);
        }

        public string LengthHuman(Units units) {
            return RaceLib.Sector.LengthHuman(units, Length);
        }
    }
}
