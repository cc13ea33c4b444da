/*
 * A rectangle of cells: offset and size in absolute cell coordinates. Matrix keeps one to map
 * its cells to a row-major array index, and scales it when it resamples.
 */
namespace ErosionBrushPlugin
{
	public struct CoordRect
	{
		public int offsetX;
		public int offsetZ;
		public int sizeX;
		public int sizeZ;

		public CoordRect (int offsetX, int offsetZ, int sizeX, int sizeZ)
		{
			this.offsetX = offsetX;
			this.offsetZ = offsetZ;
			this.sizeX = sizeX;
			this.sizeZ = sizeZ;
		}

		/// <summary>
		/// The radius form gives a square twice the radius wide: centre 10 with radius 3 gives
		/// offset 7 and size 6, covering cells 7 to 12, and centerX gives back 7 + 3 = 10.
		/// </summary>
		public CoordRect (int centerX, int centerZ, int radius) : this(centerX-radius, centerZ-radius, radius*2, radius*2) {}

		public int minX { get { return offsetX; } }
		public int minZ { get { return offsetZ; } }
		public int maxX { get { return offsetX+sizeX; } }
		public int maxZ { get { return offsetZ+sizeZ; } }
		public int centerX { get { return offsetX+sizeX/2; } }
		public int centerZ { get { return offsetZ+sizeZ/2; } }

		public int this[int x, int z]
		{
			// Row-major index with no range check: in rect (1, 1, 3, 1), cell (3, 1) gives 0 × 3 +
			// 2 = 2.
			get { return (z-offsetZ)*sizeX + x-offsetX; }
		}

		public bool CheckInRange (int x, int z)
		{
			return x>=offsetX && x<offsetX+sizeX && z>=offsetZ && z<offsetZ+sizeZ;
		}

		public static CoordRect operator * (CoordRect rect, int factor)
		{
			return new CoordRect(rect.offsetX*factor, rect.offsetZ*factor, rect.sizeX*factor, rect.sizeZ*factor);
		}

		public static CoordRect operator / (CoordRect rect, int factor)
		{
			// Integer division truncates toward zero, so an odd size loses a cell (51 / 2 = 25),
			// and a negative offset rounds up (−3 / 2 = −1).
			return new CoordRect(rect.offsetX/factor, rect.offsetZ/factor, rect.sizeX/factor, rect.sizeZ/factor);
		}

		public static bool operator == (CoordRect a, CoordRect b)
		{
			return a.offsetX==b.offsetX && a.offsetZ==b.offsetZ && a.sizeX==b.sizeX && a.sizeZ==b.sizeZ;
		}

		public static bool operator != (CoordRect a, CoordRect b)
		{
			return !(a==b);
		}
	}
}
