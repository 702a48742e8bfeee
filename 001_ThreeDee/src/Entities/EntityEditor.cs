/*
 * Shows editing handles for a Target entity. While drawing, the editor takes on the Target's
 * transform and draws the Target's bounds in yellow. It then draws its rotation and translation
 * handles with depth testing off, so they appear over the scene, and restores the previous depth
 * state afterwards.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee.Entities {
    public class EntityEditor : Entity {
        public Handle RotationHandle { get; private set; }

        public Handle TranslationHandle { get; private set; }

        public Entity Target { get; set; }

        public EntityEditor(ContentManager contentManager) {
            RotationHandle = new Handle(contentManager, Handle.HandleTypes.Rotation);
            TranslationHandle = new Handle(contentManager, Handle.HandleTypes.Translation);

            AddChild(RotationHandle);
            AddChild(TranslationHandle);
        }

        public override void Draw(ModelRenderer drawer, Camera camera, Matrix transform) {
            if (Target != null) {
                base.Transform = Target.Transform;
                GraphicsDevice graphics = drawer.Graphics;
                // Models queued so far are drawn first, and the handles then at once, so that the
                // box and handles go over them.
                (drawer as BatchModelRenderer)?.Flush();
                // The handles go through a plain ModelRenderer instead of the caller's batch, so
                // they are drawn while depth testing is off.
                drawer = new ModelRenderer(graphics);
                DepthStencilState dss = graphics.DepthStencilState;
                graphics.DepthStencilState = DepthStencilState.None;
                Target.DrawBoundingBox(drawer, camera, base.Transform, Color.Yellow);
                Vector3 position = base.Position;
                // The editor is dropped to ground height only after the box has been drawn with
                // the Target's full transform.
                position.Y = 0;
                base.Position = position;
                base.Draw(drawer, camera, transform);
                graphics.DepthStencilState = dss;
            }
        }

        public override void Update(GameTime gameTime) {
            foreach (Entity c in children) {
                Vector3 relativePosition = c.Position;
                // Each handle's local Y becomes minus the parent's Y, which offsets the parent's
                // height.
                relativePosition.Y = -Parent.Position.Y;
                c.Position = relativePosition;
            }
            base.Update(gameTime);
        }
    }
}
