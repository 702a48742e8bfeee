/*
 * Collects world, view and projection triples for one model, and in Draw renders every instance.
 * Bone transforms and buffer bindings are shared across the instances, and Clear empties the list
 * between frames.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using ThreeDee.Entities;

namespace ThreeDee;

internal class ModelBatch
{
	private List<ModelLocation> locations;
	private Model model;

	public void GetEntitys(ref List<Entity> Entitys)
	{
		Entitys.AddRange(Entitys);
	}

	public ModelBatch(Model model)
	{
		this.model = model;
		locations = new List<ModelLocation>();
	}

	public void Add(Matrix world, Matrix view, Matrix projection)
	{
		locations.Add(new ModelLocation(world, view, projection));
	}

	public void Draw(GraphicsDevice graphicsDevice)
	{
		// Bone transforms are computed once per Draw and reused for every instance.
		var transforms = new Matrix[model.Bones.Count];
		model.CopyAbsoluteBoneTransformsTo(transforms);

		foreach (var mesh in model.Meshes)
		{
			var localWorld = transforms[mesh.ParentBone.Index];

			foreach (var part in mesh.MeshParts)
			{
				graphicsDevice.SetVertexBuffer(part.VertexBuffer);
				// Vertex and index buffers are bound once per part, then reused for every pass and
				// every instance.
				graphicsDevice.Indices = part.IndexBuffer;

				foreach (var pass in part.Effect.CurrentTechnique.Passes)
				{
					// Each instance's matrices are set before pass.Apply, so the applied pass uses
					// that instance's values. A part with two passes and three instances issues
					// six draws.
					foreach (var location in locations)
					{
						// Special case for BasicEffects since other types of Effects don't
						// have a world/view/projection.
						if (part.Effect is BasicEffect basicEffect)
						{
							// The bone's absolute transform is applied first, then the instance's
							// world matrix.
							basicEffect.World = localWorld * location.World;
							basicEffect.View = location.View;
							basicEffect.Projection = location.Projection;
						}

						pass.Apply();

						graphicsDevice.DrawIndexedPrimitives(
							PrimitiveType.TriangleList,
							part.VertexOffset,
							part.StartIndex,
							part.PrimitiveCount
						);
					}
				}
			}
		}
	}

	public void Clear()
	{
		locations.Clear();
	}

	private class ModelLocation
	{
		public Matrix World;
		public Matrix View;
		public Matrix Projection;

		public ModelLocation(Matrix w, Matrix v, Matrix p)
		{
			World = w;
			View = v;
			Projection = p;
		}
	}
}
