/*
 * Orthographic camera whose projection is rebuilt by each SetDimensions overload. It is built
 * either from a view width and height centred on the view axis, with optional new near and far
 * clips, or from explicit left, right, bottom and top edges.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Linq;


namespace ThreeDee
{
	public class OrthagonalCamera : Camera
	{
		public Vector2 WidthHeight { get; private set; }
		public float NearClip { get; protected set; }
		public float FarClip { get; protected set; }

		public OrthagonalCamera(GraphicsDevice graphicsDevice) : base(graphicsDevice)
		{
			SetDimensions(new Vector2(16, 9), 1, 400);
		}

		public void SetDimensions(float width, float height, float? near = null, float? far = null)
		{
			SetDimensions(new Vector2(width, height), near, far);
		}

		public void SetDimensions(Vector2 widthHeight, float? near = null, float? far = null)
		{
			WidthHeight = widthHeight;

			// A null argument keeps the earlier clip value. The constructor sets 1 and 400 first,
			// so later width-and-height calls can leave them out.
			if(near != null) NearClip = near.Value;
			if (far != null) FarClip = far.Value;

			Projection = Matrix.CreateOrthographic(widthHeight.X, widthHeight.Y, NearClip, FarClip);
		}

		public void SetDimensions(BoundingBox boundingBox)
		{
			// Uses the box's X range for left and right and its Z range for bottom and top. Its Y
			// extent is ignored, and the clip planes are fixed at 1 and 50.
			float far = 50;
			float near = 1;

			Vector3[] corners = boundingBox.GetCorners();
			float left = corners.Min(p => p.X);
			float right = corners.Max(p => p.X);
			float bottom = corners.Min(p => p.Z);
			float top = corners.Max(p => p.Z);

			SetDimensions(left, right, bottom, top, near, far);
		}

		public void SetDimensions(float left, float right, float bottom, float top, float near, float far)
		{
			NearClip = near;
			FarClip = far;

			Projection = Matrix.CreateOrthographicOffCenter(left, right, bottom, top, NearClip, FarClip);
		}
	}
}
