using System.ComponentModel;
using Microsoft.Xna.Framework;

namespace ThreeDee.Entities {
    /// <summary>
    /// A placeable piece of the race track. X and Y are its map coordinates, on the ground plane
    /// (world X and Z).
    /// </summary>
    public abstract class TrackElement : ModelEntity {
        private string name;

        protected TrackElement() {
        }

        [Browsable(false)]
        public abstract RaceLib.TrackElement.ElementTypes ElementType { get; }

        /// <summary>
        /// The element type until it is given a name.
        /// </summary>
        public string Name {
            get {
                return name ?? ElementType.ToString();
            }
            set {
                name = value;
            }
        }

        public float X {
            get {
                return Position.X;
            }
            set {
                Position = new Vector3(value, Position.Y, Position.Z);
            }
        }

        public float Y {
            get {
                return Position.Z;
            }
            set {
                Position = new Vector3(Position.X, Position.Y, value);
            }
        }

        /// <summary>
        /// The element as the track model knows it: its type and where it stands in the world.
        /// </summary>
        public RaceLib.TrackElement GetRaceLibTrackElement() {
            var world = GetAbsoluteTransform();
            return new RaceLib.TrackElement {
                ElementType = ElementType,
                Position = world.Translation,
                Rotation = Quaternion.CreateFromRotationMatrix(world),
            };
        }
    }
}
