/*
 * Does the engine's part for one brush stroke: makes a terrain, puts the erosion brush with a
 * generator on it, paints the dabs given on the command line and reports what changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ErosionBrushPlugin;
using UnityEngine;

public static class Program
{
	private const string usage = "usage: Example noise|erosion X,Z [X,Z ...] SIZE [falloff] [downscale N] [undo]";

	public static int Main (string[] args)
	{
		Generator generator = new Generator();
		List<float[]> dabs = new List<float[]>();
		float size = 0;
		bool falloff = false, undo = false;
		int downscale = 1;
		try
		{
			// Enum.Parse throws ArgumentException for a name not in GeneratorType, and a missing
			// args[0] throws IndexOutOfRangeException; the catch below turns both into the usage
			// message and exit code 2.
			generator.type = (Generator.GeneratorType)Enum.Parse(typeof(Generator.GeneratorType), args[0]);
			if (generator.type != Generator.GeneratorType.noise && generator.type != Generator.GeneratorType.erosion) throw new FormatException();
			int a = 1;
			// Every argument holding a comma is read as a dab centre X,Z, and the first one
			// without a comma ends the list and becomes the size. Running out of arguments, or an
			// X,Z with no second part, throws IndexOutOfRangeException.
			for (; args[a].Contains(","); a++)
			{
				string[] xz = args[a].Split(',');
				dabs.Add(new float[] { Parse(xz[0]), Parse(xz[1]) });
			}
			size = Parse(args[a++]);
			for (; a < args.Length; a++)
			{
				if (args[a] == "falloff") falloff = true;
				else if (args[a] == "undo") undo = true;
				else if (args[a] == "downscale") downscale = int.Parse(args[++a], CultureInfo.InvariantCulture);
				else throw new FormatException();
			}
			// Centres and size are fractions of the terrain width, so each centre must lie in
			// 0..1; a size of 0.1 spans about 51 of the 512 splat cells.
			if (dabs.Exists(d => d[0] < 0 || d[0] > 1 || d[1] < 0 || d[1] > 1) || size <= 0 || downscale < 1) throw new FormatException();
		}
		catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
		{
			Console.Error.WriteLine(usage);
			return 2;
		}

		Terrain terrain = MakeTerrain();
		TerrainData data = terrain.terrainData;
		// These snapshots are taken before any painting and serve both the change report and the
		// undo check at the end.
		float[,] startHeights = data.GetHeights(0, 0, 513, 513);
		float[,,] startSplats = data.GetAlphamaps(0, 0, 512, 512);

		// As the inspector sets it up: noise paints layer 1, erosion bedrock on 1 and sediment on 2.
		generator.applySplat = true;
		generator.splat = 1;
		generator.applySplat_bedrock = true;
		generator.splat_bedrock = 1;
		generator.applySplat_sediment = true;
		generator.splat_sediment = 2;
		ErosionBrush brush = new ErosionBrush { terrain = terrain, generator = generator, downscale = downscale };

		for (int i = 0; i < dabs.Count; i++)
		{
			// ApplyBrush takes the lower corner, so the centre is moved back by half the size:
			// centre 0.45 with size 0.1 starts the rect at 0.4. Only the first dab passes true,
			// and the two-dab undo test shows that this gathers the dabs into one entry of
			// undoList.
			brush.ApplyBrush(dabs[i][0] - size / 2, dabs[i][1] - size / 2, size, size, falloff, i == 0);
		}

		float[,] heights = data.GetHeights(0, 0, 513, 513);
		float[,,] splats = data.GetAlphamaps(0, 0, 512, 512);
		int changed = 0;
		float lowest = float.MaxValue, highest = float.MinValue;
		for (int z = 0; z < 513; z++)
		{
			for (int x = 0; x < 513; x++)
			{
				// Heights are fractions of the terrain height, so multiplying by data.size.y gives
				// world units: a change of 0.001 is 0.2 units on this 200-unit-high terrain.
				float change = (heights[z, x] - startHeights[z, x]) * data.size.y;
				if (change == 0) continue;
				changed++;
				lowest = Math.Min(lowest, change);
				highest = Math.Max(highest, change);
			}
		}
		// With no changed cell the extremes would still hold MaxValue and MinValue, so both are
		// reported as 0.
		if (changed == 0) lowest = highest = 0;
		Console.WriteLine("height cells changed: " + changed);
		Console.WriteLine("lowest change: " + lowest.ToString("0.0000", CultureInfo.InvariantCulture) + ", highest change: " + highest.ToString("0.0000", CultureInfo.InvariantCulture));

		double[] sums = new double[3];
		int cells = 0;
		bool inRange = true;
		for (int z = 0; z < 512; z++)
		{
			for (int x = 0; x < 512; x++)
			{
				// A splat cell is in the stroke when x/512 and z/512 both lie within half the size
				// of some dab centre; centre 0.45 with size 0.1 takes about cells 205 to 255 on
				// each axis.
				bool inStroke = dabs.Exists(d => Math.Abs(x / 512f - d[0]) < size / 2 && Math.Abs(z / 512f - d[1]) < size / 2);
				if (inStroke) cells++;
				for (int k = 0; k < 3; k++)
				{
					inRange &= splats[z, x, k] >= 0 && splats[z, x, k] <= 1;
					if (inStroke) sums[k] += splats[z, x, k];
				}
			}
		}
		for (int k = 0; k < 3; k++)
		{
			// When the stroke covers no splat cell, cells is 0 and each mean prints as NaN.
			Console.WriteLine("splat layer " + k + " mean over the stroke: " + (sums[k] / cells).ToString("0.0000", CultureInfo.InvariantCulture));
		}
		Console.WriteLine("every splat weight within 0..1: " + (inRange ? "yes" : "no"));

		if (undo)
		{
			// The last entry of undoList holds this run's dab steps, and they are performed from
			// the last back to the first.
			List<ErosionBrush.UndoStep> steps = brush.undoList[brush.undoList.Count - 1];
			for (int i = steps.Count - 1; i >= 0; i--)
			{
				steps[i].Perform(data);
			}
			bool same = Same(startHeights, data.GetHeights(0, 0, 513, 513)) && Same(startSplats, data.GetAlphamaps(0, 0, 512, 512));
			Console.WriteLine("after undo, heights and splats equal the start: " + (same ? "yes" : "no"));
		}
		return 0;
	}

	private static float Parse (string text)
	{
		return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
	}

	// Heights 513, splats 512 with 3 layers (layer 0 full), size 1000 x 200 x 1000, hills of the project's own noise.
	private static Terrain MakeTerrain ()
	{
		// alphamapLayers is set after alphamapResolution because each setter builds a fresh splat
		// array from the other's current value; in this order the array ends up 512 by 512 by 3.
		TerrainData data = new TerrainData { heightmapResolution = 513, alphamapResolution = 512, alphamapLayers = 3, size = new Vector3(1000, 200, 1000) };
		float[,] heights = new float[513, 513];
		for (int z = 0; z < 513; z++)
		{
			for (int x = 0; x < 513; x++)
			{
				heights[z, x] = 0.1f + 0.15f * Noise.Fractal(x, z, 150, 0.5f);
			}
		}
		data.SetHeights(0, 0, heights);
		float[,,] splats = new float[512, 512, 3];
		for (int z = 0; z < 512; z++)
		{
			for (int x = 0; x < 512; x++) splats[z, x, 0] = 1;
		}
		data.SetAlphamaps(0, 0, splats);
		return new Terrain { terrainData = data };
	}

	private static bool Same (Array a, Array b)
	{
		return a.Cast<float>().SequenceEqual(b.Cast<float>());
	}
}
