/*
 * Owns an entity list, a perspective camera and a batching renderer, and runs them as a layer. An
 * update advances the camera and then each entity in list order. A draw sets fixed device states,
 * lets each entity not wholly outside the camera frustum queue its models, then flushes the
 * renderer once. One lock on the list guards adding, updating and drawing.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Composition.Layers;

using ThreeDee.Entities;

namespace ThreeDee;

public class EntityLayer : Layer
{
	private List<Entity> entities;
	public IEnumerable<Entity> Entities { get => entities; }
	public Camera Camera { get; protected set; }
	public BatchModelRenderer Renderer { get; private set; }
	public GraphicsDevice GraphicsDevice { get; private set; }
	public Matrix World { get; private set; }

	public EntityLayer(GraphicsDevice graphicsDevice) : base()
	{
		GraphicsDevice = graphicsDevice;
		entities = new List<Entity>();
		Renderer = new BatchModelRenderer(graphicsDevice);
		Camera = new PerspectiveCamera(graphicsDevice);
		World = Matrix.Identity;

		// The camera starts one unit along +Z, looking at the origin.
		Camera.LookAt(Vector3.Backward, Vector3.Zero, Vector3.Forward);
	}

	public void Add(Entity entity)
	{
		lock (entities)
		{
			entities.Add(entity);
		}
	}

	public void AddRange(IEnumerable<Entity> entitys)
	{
		lock (entities)
		{
			entities.AddRange(entitys);
		}
	}

	public void AddFirst(Entity entity)
	{
		lock (entities)
		{
			// Inserting at index 0 makes this entity update and draw before all others.
			entities.Insert(0, entity);
		}
	}

	protected override void OnUpdate(GameTime gameTime)
	{
		if (Camera != null)
			Camera.Update(gameTime);

		lock (entities)
			foreach (var e in Entities)
			{
				e.Update(gameTime);
			}

		base.OnUpdate(gameTime);
	}

	protected override void OnDraw()
	{
		// Blend, cull, sampler and depth states are reset on every draw, so entity models never
		// inherit states left by earlier drawing in the frame.
		GraphicsDevice.BlendState = BlendState.AlphaBlend;
		GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
		GraphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
		GraphicsDevice.DepthStencilState = DepthStencilState.Default;
		lock (entities)
			foreach (var e in Entities)
			{
				// Only entities wholly outside the frustum are skipped; intersecting ones, and those
				// without a box of their own (an empty one), are drawn. The model-space box is moved
				// into the world first.
				var box = ModelHelper.CreateBoundingBox(e.BoundingBox.GetCorners().Select(c => Vector3.Transform(c, e.Transform * World)));
				if (e.BoundingBox.Min == e.BoundingBox.Max || Camera.BoundingFrustum.Contains(box) != ContainmentType.Disjoint)
				{
					e.Draw(Renderer, Camera, World);
				}
			}

		// Entities only queue models in the renderer; nothing reaches the screen until this flush.
		Renderer.Flush();

		base.OnDraw();
	}
}
