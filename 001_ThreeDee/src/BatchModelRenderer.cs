/*
 * Defers model drawing: DrawModel stores each transform with the camera's view and projection in a
 * batch keyed by the Model reference, and Flush draws and empties every batch. Batch objects
 * outlive a flush; only Clear drops them.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using ThreeDee;

namespace ThreeDee;

public class BatchModelRenderer : ModelRenderer
{
	private Dictionary<Model, ModelBatch> Batches;

	public BatchModelRenderer(GraphicsDevice graphics) : base(graphics)
	{
		Batches = new Dictionary<Model, ModelBatch>();
	}

	public void Clear()
	{
		Batches.Clear();
	}

	public override void DrawModel(Camera camera, Model model, Matrix transform)
	{
		if (!Batches.TryGetValue(model, out var batch))
		{
			batch = new ModelBatch(model);
			Batches.Add(model, batch);
		}

		batch.Add(transform, camera.View, camera.Projection);
	}

	public void Flush()
	{
		foreach (var batch in Batches.Values)
		{
			batch.Draw(Graphics);
			batch.Clear();
		}
	}
}
