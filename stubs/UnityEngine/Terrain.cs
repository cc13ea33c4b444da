/*
 * Stands in for the engine (UnityEngine): a terrain and its data. The height map (values 0..1,
 * indexed [z, x]) and the splat maps (indexed [z, x, layer]) are held in memory; nothing is
 * rendered.
 */
namespace UnityEngine
{
	public class Terrain
	{
		public TerrainData terrainData;
	}

	public class TerrainData
	{
		private float[,] heights = new float[0, 0];
		private float[,,] alphamaps = new float[0, 0, 0];

		public Vector3 size;

		public int heightmapResolution
		{
			get { return heights.GetLength(0); }
			set { heights = new float[value, value]; }
		}

		public int alphamapResolution
		{
			get { return alphamaps.GetLength(0); }
			set { alphamaps = new float[value, value, alphamapLayers]; }
		}

		/// <summary>
		/// Unity's TerrainData has no setter for alphamapLayers, which follows the terrain's
		/// layers. This stub lets callers set it, and like both resolution setters it starts a
		/// blank array.
		/// </summary>
		public int alphamapLayers
		{
			get { return alphamaps.GetLength(2); }
			set { alphamaps = new float[alphamapResolution, alphamapResolution, value]; }
		}

		public float[,] GetHeights (int xBase, int yBase, int width, int height)
		{
			float[,] result = new float[height, width];
			for (int z = 0; z < height; z++)
				for (int x = 0; x < width; x++)
					result[z, x] = heights[yBase + z, xBase + x];
			return result;
		}

		public void SetHeights (int xBase, int yBase, float[,] values)
		{
			for (int z = 0; z < values.GetLength(0); z++)
				for (int x = 0; x < values.GetLength(1); x++)
					heights[yBase + z, xBase + x] = Mathf.Clamp01(values[z, x]);
		}

		public float[,,] GetAlphamaps (int x, int y, int width, int height)
		{
			float[,,] result = new float[height, width, alphamapLayers];
			for (int z = 0; z < height; z++)
				for (int i = 0; i < width; i++)
					for (int k = 0; k < alphamapLayers; k++)
						result[z, i, k] = alphamaps[y + z, x + i, k];
			return result;
		}

		public void SetAlphamaps (int x, int y, float[,,] map)
		{
			for (int z = 0; z < map.GetLength(0); z++)
				for (int i = 0; i < map.GetLength(1); i++)
					for (int k = 0; k < map.GetLength(2); k++)
						alphamaps[y + z, x + i, k] = map[z, i, k];
		}
	}
}
