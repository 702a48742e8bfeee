/*
 * Perspective camera whose projection is built from a vertical field of view, near and far clips
 * and the viewport's aspect ratio, and rebuilt whenever the viewport changes. It starts at 0.1 to
 * 400 with 60 degrees.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee
{
	public class PerspectiveCamera : Camera
	{
		public float FieldOfView { get; private set; }
		public float NearClip { get; protected set; }
		public float FarClip { get; protected set; }

		public PerspectiveCamera(GraphicsDevice graphicsDevice) : base(graphicsDevice)
		{
            SetNearFarClipFOV(0.1f, 400, MathHelper.ToRadians(60));
		}

        public void SetNearFarClipFOV(float near, float far)
        {
            // Resets the field of view to 60 degrees, replacing any custom value set earlier.
            SetNearFarClipFOV(near, far, MathHelper.ToRadians(60));
        }

        public void SetNearFarClipFOV(float near, float far, float FOV)
        {
            NearClip = near;
            FarClip = far;
            FieldOfView = FOV;

            Projection = Matrix.CreatePerspectiveFieldOfView(FieldOfView, Viewport.AspectRatio, NearClip, FarClip);
			BoundingFrustum = new BoundingFrustum(View * Projection);

			SetViewport(Viewport);
        }

		public override void SetViewport(Viewport viewport)
		{
            base.SetViewport(viewport);

			// FarClip stays 0 until SetNearFarClipFOV runs, so a viewport set before then does not
			// build a projection from unset clip planes.
			if (FarClip != 0)
				Projection = Matrix.CreatePerspectiveFieldOfView(FieldOfView, viewport.AspectRatio, NearClip, FarClip);
		}
	}
}
