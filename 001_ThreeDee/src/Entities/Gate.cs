/*
 * A gate track element that loads its normal and finish models once, up front, so SetFinish can
 * switch between them without loading again. SetModel also recomputes the bounding box for
 * whichever model is chosen.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee.Entities {
    public class Gate : TrackElement {
        public override RaceLib.TrackElement.ElementTypes ElementType {
            get {
                return RaceLib.TrackElement.ElementTypes.Gate;
            }
        }

        Model normalModel;
        Model finishModel;

        public Gate(ContentManager contentManager) {
            normalModel = contentManager.Load<Model>("Models/gate");
            finishModel = contentManager.Load<Model>("Models/finishgate");
            SetModel(normalModel);
        }

        public void SetFinish(bool finish) {
            if (finish) {
                SetModel(finishModel);
            } else {
                SetModel(normalModel);
            }
        }
    }
}
