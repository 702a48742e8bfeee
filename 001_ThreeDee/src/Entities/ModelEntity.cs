/*
 * Adds a drawable Model to an entity. The model can be set only through SetModel, which keeps the
 * bounding box in step with it.
 */
using System.ComponentModel;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee.Entities {
    /// <summary>
    /// Represents a model that can be displayed.
    /// </summary>
    public class ModelEntity : Entity {
        [Browsable(false)]
        public Model Model { get; private set; }

        /// <summary>
        /// Lets subclasses create the entity first and call SetModel once their model is loaded.
        /// </summary>
        protected ModelEntity() {
        }

        public ModelEntity(Model model) {
            SetModel(model);
        }

        public override void Draw(ModelRenderer drawer, Camera camera, Microsoft.Xna.Framework.Matrix transform) {
            if (!Visible) {
                return;
            }

            // Children are drawn first, then this entity's own model, using the same
            // local-times-parent transform.
            base.Draw(drawer, camera, transform);

            if (Model != null) {
                drawer.DrawModel(camera, Model, Transform * transform);
            }
        }

        protected void SetModel(Model model) {
            Model = model;
            BoundingBox = ModelHelper.CreateBoundingBox(Model);
        }
    }
}
