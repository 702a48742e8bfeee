/*
 * Builds a dive track element as a body raised two units above four legs. All of them are added as
 * children, so they draw and cast rays under the dive's transform. The dive's own bounds are then
 * derived from the children's bounds.
 */
using System.ComponentModel;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using RaceLib;
using Tools;

namespace ThreeDee.Entities {
    public class Dive : TrackElement {
        public override RaceLib.TrackElement.ElementTypes ElementType {
            get {
                return RaceLib.TrackElement.ElementTypes.Dive;
            }
        }

        [Browsable(false)]
        public ModelEntity DiveBody { get; private set; }

        [Browsable(false)]
        public ModelEntity[] Legs { get; private set; }

        public Dive(ContentManager contentManager) {
            DiveBody = new ModelEntity(contentManager.Load<Model>("Models/divebody"));
            DiveBody.Position = new Vector3(0, 2, 0);
            AddChild(DiveBody);

            Legs = new ModelEntity[4];
            for (int i = 0; i < Legs.Length; i++) {
                Legs[i] = new ModelEntity(contentManager.Load<Model>("Models/leg"));
                AddChild(Legs[i]);
            }

            // The legs sit at the corners of a 2 by 2 square around the origin. These positions
            // must be set before the bounds below are computed, because that step reads each
            // child's Transform.
            Legs[0].Position = new Vector3(-1, 0, 1);
            Legs[1].Position = new Vector3(1, 0, 1);
            Legs[2].Position = new Vector3(1, 0, -1);
            Legs[3].Position = new Vector3(-1, 0, -1);

            // The bounds join each child's box where the child sits.
            var positions = children.SelectMany(c => c.BoundingBox.GetCorners().Select(p => Vector3.Transform(p, c.Transform))).ToArray();
            // The bounds are computed once, here, so moving a child later leaves them unchanged.
            BoundingBox = BoundingBox.CreateFromPoints(positions);
        }
    }
}
