/*
 * Vector averaging helpers, and a NaN test that is true when any component is NaN.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

using ThreeDee.Entities;

namespace ThreeDee;

public static class Extensions
{
	/// <summary>
	/// Enumerates the sequence three times, once per axis. An empty sequence makes
	/// Enumerable.Average throw, which AveragePosition avoids by returning Vector3.Zero.
	/// </summary>
	public static Vector3 Average(this IEnumerable<Vector3> vs)
	{
		return new Vector3(
			vs.Select(v => v.X).Average(),
			vs.Select(v => v.Y).Average(),
			vs.Select(v => v.Z).Average()
		);
	}

	public static bool IsNaN(this Vector3 vs)
	{
		if (float.IsNaN(vs.X))
			return true;
		if (float.IsNaN(vs.Y))
			return true;
		if (float.IsNaN(vs.Z))
			return true;

		return false;
	}

	public static Vector3 AveragePosition(this IEnumerable<Entity> es)
	{
		return es.Any() ? es.Select(e => e.Position).Average() : Vector3.Zero;
	}
}
