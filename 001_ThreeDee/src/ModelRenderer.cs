/*
 * Draws a model at once through Model.Draw with the camera's view and projection;
 * BatchModelRenderer overrides DrawModel to queue instead.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ThreeDee;

public class ModelRenderer
{
	public GraphicsDevice Graphics { get; private set; }

	public ModelRenderer(GraphicsDevice graphics) { Graphics = graphics; }

	public virtual void DrawModel(Camera camera, Model model, Matrix transform)
	{
		model.Draw(transform, camera.View, camera.Projection);
	}
}
