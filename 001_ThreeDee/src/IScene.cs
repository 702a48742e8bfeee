using Microsoft.Xna.Framework;

namespace ThreeDee;

/// <summary>
/// A rendered 3D view: the camera it is seen through and the world transform applied to its
/// entities, for things drawn over it (labels) to project positions with.
/// </summary>
public interface IScene
{
	Camera Camera { get; }
	Matrix World { get; }
}
