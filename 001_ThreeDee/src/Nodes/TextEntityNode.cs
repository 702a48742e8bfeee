/*
 * Text label that follows a 3D entity on screen. Its bounds calculation projects the entity's
 * position through the scene camera, scales that point into the parent's bounds and centres a
 * fixed-size box on it. Draw reruns layout against the parent on each draw and draws the text only
 * when the entity lies inside the camera frustum.
 */
using System;
using Composition;
using Composition.Input;
using Composition.Layers;
using Composition.Nodes;
using Composition.Text;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Tools;
using ThreeDee;
using ThreeDee.Entities;

namespace ThreeDee.Nodes
{
    public class TextEntityNode : TextNode
    {
        public Entity Entity { get; set; }
        public IScene Scene { get; set; }

        /// <summary>
        /// Null without a scene, which makes the bounds calculation keep the base bounds and hide
        /// the label.
        /// </summary>
        public ThreeDee.Camera Camera
        {
            get
            {
                if(Scene == null)
                    return null;
                return Scene.Camera;
            }
        }

        public Tools.Size Size { get; set; }

        public Matrix World
        {
            get
            {
                if (Scene == null)
                    return Matrix.Identity;
                return Scene.World;
            }
        }
        public bool OnScreen { get; set; }

        public TextEntityNode(string text, Color textColor, Entity entity, IScene scene) : base(text, textColor)
        {
            Entity = entity;
            Scene = scene;
            // The box that is centred on the projected point; it defaults to 100×20.
            Size = new Size(100, 20);
        }

        public override RectangleF CalculateRelativeBounds(RectangleF parentPosition)
        {
            var bounds = base.CalculateRelativeBounds(parentPosition);
            if (Entity != null && Camera != null)
            {
                var pos = Entity.Position;
                // Points outside the frustum, including those behind the camera, leave OnScreen
                // false, so Draw skips the label.
                if (Camera.BoundingFrustum.Contains(pos) == ContainmentType.Contains)
                {
                    Point p = Camera.WorldToScreen(pos, World);
                    OnScreen = true;
                    // Viewport pixels become 0–1 fractions, so they scale into these bounds even
                    // when the viewport is a different size. Example: x 400 in an 800-wide
                    // viewport over bounds at X 100 and 200 wide lands at 200, and centring the
                    // 100-wide box moves it to 150.
                    var v = new Vector2((float)p.X / Camera.Viewport.Width,
                                   (float)p.Y / Camera.Viewport.Height);
                    p.X = (int)(bounds.X + v.X * bounds.Width);
                    p.Y = (int)(bounds.Y + v.Y * bounds.Height);

                    p.X -= Size.Width / 2;
                    p.Y -= Size.Height / 2;
                    return new RectangleF(p, Size);
                }
            }
            OnScreen = false;
            return bounds;
        }

        public override void Draw(Drawer id, float parentAlpha)
        {
            // Layout runs on each draw, so the label keeps following the entity as the camera or
            // the entity moves.
            Layout(Parent.BoundsF);
            if (OnScreen)
                base.Draw(id, parentAlpha);
        }
    }

}
