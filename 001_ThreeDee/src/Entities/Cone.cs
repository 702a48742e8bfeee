/*
 * A ModelEntity that loads the cone model when it is created, which also sets its bounds.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee.Entities {
    public class Cone : ModelEntity {
        public Cone(ContentManager contentManager) {
            var model = contentManager.Load<Model>("Models/cone");
            SetModel(model);
        }
    }
}
