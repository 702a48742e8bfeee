/*
 * An editor handle whose model depends on its type, translation or rotation, and is loaded at
 * construction. A type outside these two cases leaves no model set, so the handle draws nothing of
 * its own.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee.Entities {
    public class Handle : ModelEntity {
        public enum HandleTypes {
            Translation,
            Rotation,
        }

        public HandleTypes Type { get; private set; }

        public Handle(ContentManager contentManager, HandleTypes type) {
            this.Type = type;

            switch (type) {
                case (HandleTypes.Translation) :
                SetModel(contentManager.Load<Model>("Models/translationhandle"));
                break;

                case (HandleTypes.Rotation):
                SetModel(contentManager.Load<Model>("Models/rotationhandle"));
                break;
            }
        }
    }
}
