/*
 * A track element that reports the Banner type and shows the flag model, which is loaded through
 * the content manager when the element is created.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using RaceLib;

namespace ThreeDee.Entities {
    public class Flag : TrackElement {
        public override RaceLib.TrackElement.ElementTypes ElementType {
            get {
                return RaceLib.TrackElement.ElementTypes.Banner;
            }
        }

        public Flag(ContentManager contentManager) {
            var model = contentManager.Load<Model>("Models/flag");
            SetModel(model);
        }
    }
}
