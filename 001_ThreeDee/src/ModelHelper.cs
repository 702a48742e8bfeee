/*
 * Static helpers for models and debug lines. They find bones, push settings or fixed lighting into
 * a model's effects, and map a ray into an object's space. Every bounding-box overload funnels
 * into one running min/max over points; the per-model one reads positions straight from each
 * part's vertex buffer. The public debug overloads create a BasicEffect holding world, view and
 * projection and apply each pass. They then call a lower overload that only builds vertices and
 * indices and issues a LineList draw.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using ThreeDee.Entities;

namespace ThreeDee;

public class ModelHelper
{
	public delegate void EffectDelegate<T>(T effect) where T : Effect;

	/// <summary>
	/// Shifts the ray origin by minus the object's translation, then rotates it by the rotation
	/// taken from the inverted matrix. The direction is only rotated, since it has no position to
	/// shift.
	/// </summary>
	public static Ray TransformRayIntoObjectSpace(Ray inRay, Matrix objectTransform)
	{
		var inverseRotation = Quaternion.CreateFromRotationMatrix(
			Matrix.Invert(objectTransform)
		);

		var localOrigin = Vector3.Transform(
			inRay.Position - objectTransform.Translation,
			inverseRotation
		);

		var localDirection = Vector3.Transform(inRay.Direction, inverseRotation);

		return new Ray(localOrigin, localDirection);
	}

	/// <summary>
	/// Linear search by exact, case-sensitive name: the first match wins, and null comes back when
	/// no bone matches.
	/// </summary>
	public static ModelBone GetBone(string name, Model model)
	{
		foreach (var bone in model.Bones)
		{
			if (bone.Name == name)
				return bone;
		}
		return null;
	}

	public static void SetupEffect<T>(Model model, EffectDelegate<T> basicEffectSetter) where T : Effect
	{
		foreach (var mesh in model.Meshes)
		{
			SetupEffect(mesh, basicEffectSetter);
		}
	}

	/// <summary>
	/// Effects that are not of type T are passed over without error.
	/// </summary>
	public static void SetupEffect<T>(ModelMesh mesh, EffectDelegate<T> basicEffectSetter) where T : Effect
	{
		foreach (var effect in mesh.Effects)
		{
			if (effect is T)
				basicEffectSetter((T)effect);
		}
	}

	public static void SetupBasicEffectLighting(Model model)
	{
		// The default light points mostly downward with a slight tilt along -Z. Its length is
		// about 1.0198, so normalizing gives about (0, -0.981, -0.196).
		SetupBasicEffectLighting(model, new Vector3(0.0f, -1.0f, -0.2f));
	}

	/// <summary>
	/// Every effect is cast to BasicEffect. A model with any other effect type throws
	/// InvalidCastException partway through, after earlier meshes have already been changed.
	/// </summary>
	public static void SetupBasicEffectLighting(Model model, Vector3 lightDirection)
	{
		foreach (var mesh in model.Meshes)
		{
			foreach (var effect in mesh.Effects)
			{
				SetupBasicEffectLighting((BasicEffect)effect, lightDirection);
			}
		}
	}

	public static void SetupBasicEffectLighting(BasicEffect effect)
	{
		SetupBasicEffectLighting(effect, new Vector3(0.0f, -1.0f, -0.2f));
	}

	/// <summary>
	/// White ambient at 75% plus one white diffuse light at 60%, with black specular so no
	/// highlights show. Alpha is forced to fully opaque, and the second and third directional
	/// lights are left untouched.
	/// </summary>
	public static void SetupBasicEffectLighting(BasicEffect effect, Vector3 lightDirection)
	{
		effect.LightingEnabled = true;
		effect.Alpha = 1.0f;
		effect.SpecularPower = 0.1f;
		effect.AmbientLightColor = Color.White.ToVector3() * 0.75f;

		effect.DirectionalLight0.Enabled = true;
		effect.DirectionalLight0.Direction = Vector3.Normalize(lightDirection);
		effect.DirectionalLight0.DiffuseColor = Color.White.ToVector3() * 0.6f;
		effect.DirectionalLight0.SpecularColor = Color.Black.ToVector3();
	}

	/// <summary>
	///   Calculates the bounding box of the model using each verts relative positions in world space.
	/// </summary>
	public static BoundingBox CreateBoundingBox(Model model)
	{
		// Bounds start inverted so the first vertex sets both. A model without parts returns this
		// inverted box, with Min at float.MaxValue and Max at float.MinValue.
		var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
		var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

		var transforms = new Matrix[model.Bones.Count];
		model.CopyAbsoluteBoneTransformsTo(transforms);

		foreach (var mesh in model.Meshes)
		{
			foreach (var part in mesh.MeshParts)
			{
				//Multiply by transform to get world cords (position,scale)
				var localWorld = transforms[mesh.ParentBone.Index];

				int vertexStride = part.VertexBuffer.VertexDeclaration.VertexStride;
				int totalDataLength = part.NumVertices * vertexStride;

				// The number of bytes used per vertex. 
				// I assume the vertexStride should be divisible by 4. So I devide it by 4 to get the float stride.
				var vertexData = new float[totalDataLength / 4];

				// The part's vertices start VertexOffset vertices into a buffer it may share.
				part.VertexBuffer.GetData(part.VertexOffset * vertexStride, vertexData, 0, vertexData.Length);

				// Steps one vertex at a time and reads its first three floats as the position,
				// which assumes position is the first vertex element. With a 32-byte stride the
				// step is 8 floats, so vertices start at 0, 8, 16 and so on.
				for (int dataIndex = 0; dataIndex < totalDataLength / 4; dataIndex += (vertexStride / 4))
				{
					Vector3 vertex = Vector3.Transform(new Vector3(vertexData[dataIndex], vertexData[dataIndex + 1], vertexData[dataIndex + 2]), localWorld);
					min = Vector3.Min(min, vertex);
					max = Vector3.Max(max, vertex);
				}
			}
		}

		return new BoundingBox(min, max);
	}

	/// <summary>
	///   Calculates the bounding box of entities using the translation of each of their transforms.
	/// </summary>
	public static BoundingBox CreateBoundingBox(IEnumerable<Entity> entities)
	{
		// Only entity translations are used, so the box spans entity origins and ignores entity
		// size.
		var vertices = new List<Vector3>();
		foreach (var entity in entities)
		{
			vertices.Add(entity.Transform.Translation);
		}

		return CreateBoundingBox(vertices);
	}

	/// <summary>
	///   Calculates the bounding box from a list of vector3 vertices
	/// </summary>
	public static BoundingBox CreateBoundingBox(IEnumerable<Vector3> vertices)
	{
		// Running per-axis min and max; an empty sequence leaves the box inverted.
		var min = new Vector3(float.MaxValue);
		var max = new Vector3(float.MinValue);

		foreach (var v in vertices)
		{
			min.X = System.Math.Min(min.X, v.X);
			min.Y = System.Math.Min(min.Y, v.Y);
			min.Z = System.Math.Min(min.Z, v.Z);

			max.X = System.Math.Max(max.X, v.X);
			max.Y = System.Math.Max(max.Y, v.Y);
			max.Z = System.Math.Max(max.Z, v.Z);
		}

		return new BoundingBox(min, max);
	}

	/// <summary>
	///   Calculates the bounding box of a lists of boundingboxs
	/// </summary>
	public static BoundingBox CreateBoundingBox(IEnumerable<BoundingBox> boundingBoxes)
	{
		// Min and Max corners are enough for an axis-aligned union: (0,0,0)-(1,1,1) with
		// (2,-1,0)-(3,0,2) gives (0,-1,0)-(3,1,2).
		var vertices = new List<Vector3>();
		foreach (var b in boundingBoxes)
		{
			vertices.Add(b.Min);
			vertices.Add(b.Max);
		}

		return CreateBoundingBox(vertices);
	}

	public static void DebugDraw(GraphicsDevice graphicsDevice, Camera camera, Matrix world, Vector3[] points, Color color)
	{
		using var basicEffect = new BasicEffect(graphicsDevice)
		{
			World = world,
			View = camera.View,
			Projection = camera.Projection,
			VertexColorEnabled = true,
		};

		foreach (var pass in basicEffect.CurrentTechnique.Passes)
		{
			pass.Apply();

			DebugDraw(graphicsDevice, points, color);
		}
	}

	/// <summary>
	/// Transforms the points on the CPU but sets no effect, so the caller must have applied an
	/// effect pass first.
	/// </summary>
	public static void DebugDraw(GraphicsDevice graphicsDevice, Matrix transform, Vector3[] points, Color color)
	{
		var transformedPoints = new Vector3[points.Length];
		Vector3.Transform(points, ref transform, transformedPoints);

		DebugDraw(graphicsDevice, transformedPoints, color);
	}

	public static void DebugDraw(GraphicsDevice graphicsDevice, Vector3[] points, Color color)
	{
		var vertices = new VertexPositionColor[points.Length];

		for (short i = 0; i < vertices.Length; i++)
		{
			vertices[i] = new VertexPositionColor
			{
				Position = points[i],
				Color = color
			};
		}

		// Builds a closed loop in which each point joins the next. The last slot keeps its default
		// 0, so the last point joins the first. Three points give 0,1, 1,2, 2,0; two points draw
		// their single segment twice.
		var indices = new short[points.Length * 2];
		indices[0] = 0;

		for (short i = 1; i < vertices.Length; i++)
		{
			indices[i * 2 - 1] = i;
			indices[i * 2] = i;
		}

		graphicsDevice.DrawUserIndexedPrimitives(
			PrimitiveType.LineList,
			vertices,
			0,
			vertices.Length,
			indices,
			0,
			indices.Length / 2,
			VertexPositionColor.VertexDeclaration
		);
	}

	public static void DebugDraw(GraphicsDevice graphicsDevice, Matrix view, Matrix projection, Matrix world, Ray ray, Color color, float length = 50.0f)
	{
		using var basicEffect = new BasicEffect(graphicsDevice)
		{
			World = world,
			View = view,
			Projection = projection,
			VertexColorEnabled = true,
		};

		foreach (var pass in basicEffect.CurrentTechnique.Passes)
		{
			pass.Apply();

			DebugDraw(graphicsDevice, ray, color, length);
		}
	}

	/// <summary>
	/// The line runs from the ray's origin to length times its direction. The direction is not
	/// normalized here, so a longer vector draws a longer line.
	/// </summary>
	public static void DebugDraw(GraphicsDevice graphicsDevice, Ray ray, Color color, float length)
	{
		var points = new[]
		{
			ray.Position,
			ray.Position + ray.Direction * length
		};

		DebugDraw(graphicsDevice, points, color);
	}

	public static void DebugDraw(
		GraphicsDevice graphicsDevice,
		Matrix view,
		Matrix projection,
		Matrix world,
		BoundingBox boundingbox,
		Color color
	)
	{
		using var basicEffect = new BasicEffect(graphicsDevice)
		{
			World = world,
			View = view,
			Projection = projection,
			VertexColorEnabled = true,
		};

		foreach (var pass in basicEffect.CurrentTechnique.Passes)
		{
			pass.Apply();

			// Identity is passed because the effect's World already places the box; transforming
			// the corners too would apply it twice.
			DebugDraw(graphicsDevice, boundingbox, Matrix.Identity, color);
		}
	}

	public static void DebugDraw(
		GraphicsDevice graphicsDevice,
		Camera camera,
		Matrix transform,
		BoundingBox boundingbox,
		Color color
	)
	{
		using var basicEffect = new BasicEffect(graphicsDevice)
		{
			World = transform,
			View = camera.View,
			Projection = camera.Projection,
			VertexColorEnabled = true,
		};

		foreach (var pass in basicEffect.CurrentTechnique.Passes)
		{
			pass.Apply();

			DebugDraw(graphicsDevice, boundingbox, Matrix.Identity, color);
		}
	}

	/// <summary>
	/// Draws the box's 12 edges as 24 indices over its 8 corners, with the corners transformed on
	/// the CPU.
	/// </summary>
	protected static void DebugDraw(
		GraphicsDevice graphicsDevice,
		BoundingBox boundingbox,
		Matrix transform,
		Color color
	)
	{
		var corners = new Vector3[8];
		boundingbox.GetCorners(corners);

		var vertices = new VertexPositionColor[8];
		for (var i = 0; i < vertices.Length; i++)
		{
			vertices[i] = new VertexPositionColor
			{
				Position = Vector3.Transform(corners[i], transform),
				Color = color
			};
		}

		// back face, goes counter clockwise from corner to corner
		// front face, goes counter clockwise from corner to corner
		// lines inbetween faces

		var indices = new short[]
		{
			0, 1, 1, 2, 2, 3, 3, 0, // back face
            4, 5, 5, 6, 6, 7, 7, 4, // front face
            0, 4, 1, 5, 2, 6, 3, 7  // face connectors
        };

		graphicsDevice.DrawUserIndexedPrimitives(
			PrimitiveType.LineList,
			vertices,
			0,
			vertices.Length,
			indices,
			0,
			indices.Length / 2,
			VertexPositionColor.VertexDeclaration
		);
	}
}
