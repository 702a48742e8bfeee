using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee;

public abstract class Camera
{
	/// <summary>
	/// Changing View or Projection requires rebuilding BoundingFrustum from View * Projection, or
	/// culling uses stale bounds; setting Projection rebuilds it.
	/// </summary>
	public Matrix View { get; protected set; }
	private Matrix projection;
	public Matrix Projection
	{
		get { return projection; }
		protected set
		{
			projection = value;
			BoundingFrustum = new BoundingFrustum(View * projection);
		}
	}
	public GraphicsDevice GraphicsDevice { get; protected set; }
	public Vector3 Position { get; protected set; }
	public Vector3 TargetPosition { get; protected set; }
	public Vector3 Up { get; protected set; }
	public BoundingFrustum BoundingFrustum { get; protected set; }
	public Viewport Viewport { get; private set; }

	/// <summary>
	/// Raised after View and the frustum are updated, so handlers see the new state.
	/// </summary>
	public event Action OnLookAt;

	public Camera(GraphicsDevice graphicsDevice)
	{
		Position = Vector3.Zero;
		Up = Vector3.Up;
		GraphicsDevice = graphicsDevice;
		View = Matrix.Identity;
		Projection = Matrix.Identity;
		BoundingFrustum = new BoundingFrustum(View * Projection);
		SetViewport(graphicsDevice.Viewport);
	}

	/// <summary>
	///   Constructs a view matrix so that the camera is at the specified position,
	///   looking at the target, with the up vector pointing toward a given axis.
	///   Provides a frame of reference for users to determine where the objects are in the game world.
	/// </summary>
	public void LookAt(Vector3 cameraPosition, Vector3 targetPosition, Vector3 up)
	{
		Position = cameraPosition;
		TargetPosition = targetPosition;
		Up = up;
		View = Matrix.CreateLookAt(Position, TargetPosition, up);
		BoundingFrustum = new BoundingFrustum(View * Projection);

		OnLookAt?.Invoke();
	}

	public void LookAt(Vector3 cameraPosition, Vector3 targetPosition)
	{
		// Reuses the stored Up, which is Vector3.Up until the three-argument overload sets another.
		LookAt(cameraPosition, targetPosition, Up);
	}

	public void LookAt(Vector3 targetPosition)
	{
		LookAt(Position, targetPosition, Up);
	}

	public virtual void Update(GameTime gameTime) { }

	public Ray ScreenToWorld(Point pixelPosition, Matrix world)
	{
		return ScreenToWorld(pixelPosition.X, pixelPosition.Y, world);
	}

	public Ray ScreenToWorld(int x, int y, Matrix world)
	{
		// Depth 0 is the near plane; 0.1 is a point further in, only needed to get a direction.
		// The ray starts on the near plane.
		var nearSource = new Vector3(x, y, 0);
		var farSource = new Vector3(x, y, 0.1f);
		var nearPoint = Viewport.Unproject(nearSource, Projection, View, world);
		var farPoint = Viewport.Unproject(farSource, Projection, View, world);
		var direction = farPoint - nearPoint;
		direction.Normalize();
		return new Ray(nearPoint, direction);
	}

	public Point WorldToScreen(Vector3 point, Matrix world)
	{
		var result = Viewport.Project(point, Projection, View, world);
		// Depth is dropped and casting truncates toward zero, so 10.9 becomes 10.
		return new Point((int)result.X, (int)result.Y);
	}

	/// <summary>
	/// Project and Unproject map pixels through this viewport, so it must match the current render
	/// target size.
	/// </summary>
	public virtual void SetViewport(Viewport viewport)
	{
		Viewport = viewport;
	}
}
