/*
 * Tests ErosionBrush.ApplyBrush on a terrain built like the example's, reading heights and splat
 * layers back before and after a stroke. MakeTerrain fills the maps, and MakeBrush wires in a
 * generator with the example's splat layers. Changed reduces two grids to the box of cells that
 * differ, so most tests assert an exact rectangle. Further tests cover falloff, half resolution, a
 * terrain without splat layers, undo of a two-dab stroke and what an erosion stroke does to a
 * cone.
 */
using System;
using ErosionBrushPlugin;
using UnityEngine;
using Xunit;

public class BrushTests
{
	// The example's terrain: heights 513, splats 512 with layer 0 full, size 1000 x 200 x 1000.
	public static TerrainData MakeTerrain (int layers, Func<int, int, float> height)
	{
		// As in the example, alphamapLayers follows alphamapResolution so that the splat array
		// gets both sizes.
		TerrainData data = new TerrainData { heightmapResolution = 513, alphamapResolution = 512, alphamapLayers = layers, size = new Vector3(1000, 200, 1000) };
		float[,] heights = new float[513, 513];
		for (int z = 0; z < 513; z++)
			for (int x = 0; x < 513; x++)
				heights[z, x] = height(x, z);
		data.SetHeights(0, 0, heights);
		float[,,] splats = new float[512, 512, layers];
		// The layers > 0 test keeps a zero-layer terrain from indexing a layer that does not
		// exist.
		for (int z = 0; z < 512 && layers > 0; z++)
			for (int x = 0; x < 512; x++)
				splats[z, x, 0] = 1;
		data.SetAlphamaps(0, 0, splats);
		return data;
	}

	static ErosionBrush MakeBrush (TerrainData data, Generator.GeneratorType type)
	{
		Generator generator = new Generator { type = type, applySplat = true, splat = 1, applySplat_bedrock = true, splat_bedrock = 1, applySplat_sediment = true, splat_sediment = 2 };
		return new ErosionBrush { terrain = new Terrain { terrainData = data }, generator = generator };
	}

	static float Hills (int x, int z)
	{
		return 0.1f + 0.15f * Noise.Fractal(x, z, 150, 0.5f);
	}

	// minX, minZ, maxX, maxZ (exclusive) of the cells that differ, or null when none does.
	static int[] Changed (float[,] before, float[,] after)
	{
		// Grows the box one differing cell at a time with exclusive max edges, so a single changed
		// cell at (5, 7) gives 5, 7, 6, 8.
		int[] box = null;
		for (int z = 0; z < before.GetLength(0); z++)
			for (int x = 0; x < before.GetLength(1); x++)
				if (before[z, x] != after[z, x])
					box = box == null ? new[] { x, z, x + 1, z + 1 } : new[] { Math.Min(box[0], x), Math.Min(box[1], z), Math.Max(box[2], x + 1), Math.Max(box[3], z + 1) };
		return box;
	}

	static float[,] Layer (TerrainData data, int layer)
	{
		float[,,] splats = data.GetAlphamaps(0, 0, 512, 512);
		float[,] result = new float[512, 512];
		for (int z = 0; z < 512; z++)
			for (int x = 0; x < 512; x++)
				result[z, x] = splats[z, x, layer];
		return result;
	}

	[Fact]
	public void NoiseStrokeChangesHeightsInsideTheBrushRectOnly ()
	{
		TerrainData data = MakeTerrain(3, Hills);
		float[,] before = data.GetHeights(0, 0, 513, 513);
		MakeBrush(data, Generator.GeneratorType.noise).ApplyBrush(0.45f, 0.45f, 0.1f, 0.1f, false, true);
		// 0.45 and 0.1 of 512 cells round to offset 230 and size 51.
		Assert.Equal(new[] { 230, 230, 281, 281 }, Changed(before, data.GetHeights(0, 0, 513, 513)));
	}

	[Fact]
	public void DabHalfOffTheEdgePaintsOnlyTheTerrainPart ()
	{
		TerrainData data = MakeTerrain(3, Hills);
		float[,] before = data.GetHeights(0, 0, 513, 513);
		float[,] layerBefore = Layer(data, 1);
		MakeBrush(data, Generator.GeneratorType.noise).ApplyBrush(0.93f, -0.03f, 0.1f, 0.1f, false, true);
		// The expected box stops short of height column 512, the 513th, so that column must stay
		// as it was. The box starts at row 0 because the dab crosses the lower edge.
		Assert.Equal(new[] { 476, 0, 512, 37 }, Changed(before, data.GetHeights(0, 0, 513, 513)));
		Assert.Equal(new[] { 476, 0, 512, 37 }, Changed(layerBefore, Layer(data, 1)));
	}

	[Fact]
	public void FalloffKeepsTheRimAndMovesTheCentre ()
	{
		TerrainData data = MakeTerrain(3, Hills);
		float[,] before = data.GetHeights(0, 0, 513, 513);
		MakeBrush(data, Generator.GeneratorType.noise).ApplyBrush(0.45f, 0.45f, 0.1f, 0.1f, true, true);
		float[,] after = data.GetHeights(0, 0, 513, 513);
		// The dab spans cells 230 to 280, so 256 lies near its centre, (231, 231) is a cell inside
		// a corner and (256, 231) a cell inside the middle of an edge. With falloff the corner
		// must move under 1% and the edge under 10% of the centre's change.
		float centre = Math.Abs(after[256, 256] - before[256, 256]);
		Assert.True(centre > 0.001f);
		Assert.True(Math.Abs(after[231, 231] - before[231, 231]) < centre / 100);
		Assert.True(Math.Abs(after[256, 231] - before[256, 231]) < centre / 10);
	}

	[Fact]
	public void DownscaledStrokeChangesTheBrushRect ()
	{
		TerrainData data = MakeTerrain(3, Hills);
		float[,] before = data.GetHeights(0, 0, 513, 513);
		ErosionBrush brush = MakeBrush(data, Generator.GeneratorType.noise);
		brush.downscale = 2;
		brush.ApplyBrush(0.45f, 0.45f, 0.1f, 0.1f, false, true);
		// At half resolution 0.45 and 0.1 of 256 round to offset 115 and size 26: 230 and 52 cells.
		Assert.Equal(new[] { 230, 230, 282, 282 }, Changed(before, data.GetHeights(0, 0, 513, 513)));
	}

	[Fact]
	public void TerrainWithoutSplatLayersGetsHeightsOnly ()
	{
		TerrainData data = MakeTerrain(0, Hills);
		float[,] before = data.GetHeights(0, 0, 513, 513);
		MakeBrush(data, Generator.GeneratorType.noise).ApplyBrush(0.45f, 0.45f, 0.1f, 0.1f, false, true);
		Assert.NotNull(Changed(before, data.GetHeights(0, 0, 513, 513)));
		Assert.Equal(0, data.alphamapLayers);
	}

	[Fact]
	public void UndoOfATwoDabStrokeRestoresTheTerrain ()
	{
		TerrainData data = MakeTerrain(3, Hills);
		float[,] heights = data.GetHeights(0, 0, 513, 513);
		float[,,] splats = data.GetAlphamaps(0, 0, 512, 512);
		ErosionBrush brush = MakeBrush(data, Generator.GeneratorType.erosion);
		brush.ApplyBrush(0.4f, 0.4f, 0.1f, 0.1f, false, true);
		brush.ApplyBrush(0.45f, 0.42f, 0.1f, 0.1f, false, false);
		Assert.NotNull(Changed(heights, data.GetHeights(0, 0, 513, 513)));
		var steps = brush.undoList[brush.undoList.Count - 1];
		// Both dabs land in one undo entry, because only the first call passed true.
		Assert.Equal(2, steps.Count);
		// Steps are undone last first, as in the example.
		for (int i = steps.Count - 1; i >= 0; i--)
			steps[i].Perform(data);
		Assert.Equal(heights, data.GetHeights(0, 0, 513, 513));
		Assert.Equal(splats, data.GetAlphamaps(0, 0, 512, 512));
	}

	[Fact]
	public void ErosionStrokeWearsAPeakAndPaintsBedrockAndSediment ()
	{
		// A cone 40 units high on a gently tilted plane.
		TerrainData data = MakeTerrain(3, (x, z) => 0.1f + 0.0002f * x + Math.Max(0, 0.2f - 0.0033f * (float)Math.Sqrt((x - 256) * (x - 256) + (z - 256) * (z - 256))));
		float[,] before = data.GetHeights(0, 0, 513, 513);
		MakeBrush(data, Generator.GeneratorType.erosion).ApplyBrush(0.35f, 0.35f, 0.3f, 0.3f, false, true);
		float[,] after = data.GetHeights(0, 0, 513, 513);
		float[,,] splats = data.GetAlphamaps(0, 0, 512, 512);

		Assert.True(after[256, 256] < before[256, 256]);
		double sumBefore = 0, sumAfter = 0;
		foreach (float h in before) sumBefore += h;
		foreach (float h in after) sumAfter += h;
		Assert.True(sumAfter < sumBefore);
		bool bedrock = false, sedimentBelow = false;
		for (int z = 0; z < 512; z++)
		{
			for (int x = 0; x < 512; x++)
			{
				for (int k = 0; k < 3; k++)
					Assert.InRange(splats[z, x, k], 0f, 1f);
				bedrock |= splats[z, x, 1] > 0.1f;
				// Sediment counts only on cells more than 0.1 of the height (20 units) below the
				// original peak.
				sedimentBelow |= splats[z, x, 2] > 0.01f && after[z, x] < before[256, 256] - 0.1f;
			}
		}
		Assert.True(bedrock);
		Assert.True(sedimentBelow);
	}
}
