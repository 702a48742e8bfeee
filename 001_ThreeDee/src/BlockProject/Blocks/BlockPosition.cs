/*
 * Mutable integer grid coordinate whose + operator adds component-wise, for example (1, 2, 3) +
 * (0, -1, 5) = (1, 1, 8).
 */
namespace BlockProject.Blocks;

public struct BlockPosition
{
	public int X { get; set; }
	public int Y { get; set; }
	public int Z { get; set; }

	public BlockPosition(int x, int y, int z)
	{
		X = x;
		Y = y;
		Z = z;
	}

	public static BlockPosition operator +(BlockPosition a, BlockPosition b)
	{
		return new BlockPosition(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	}
}
