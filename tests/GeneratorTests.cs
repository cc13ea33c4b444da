/*
 * Tests Generator on Matrix grids directly, without a terrain. It covers Generate running a stack
 * over heights and splats in order, Heightmap_Generate copying a texture's reds into a rect, and
 * an erosion generator on a cone. Matrix indexes [x, z], with a third index for the splat layer.
 */
using System;
using ErosionBrushPlugin;
using UnityEngine;
using Xunit;

public class GeneratorTests
{
	/// <summary>
	/// With the stub curve this is a straight line between the two keys, flat beyond them.
	/// </summary>
	static AnimationCurve Curve (float time0, float value0, float time1, float value1)
	{
		AnimationCurve curve = new AnimationCurve();
		curve.AddKey(time0, value0);
		curve.AddKey(time1, value1);
		return curve;
	}

	[Fact]
	public void StackLevelsRemapsAndTexturesInOrderSkippingGeneratorsThatApplyNothing ()
	{
		Matrix heights = new Matrix(8, 8, 1);
		Matrix splats = new Matrix(8, 8, 2);
		for (int x = 0; x < 8; x++)
			for (int z = 0; z < 8; z++)
			{
				heights[x, z] = x;
				splats[x, z, 0] = 1;
			}
		// The curve maps 125..133 onto 0..16, a slope of 2. The second level generator applies
		// neither height nor splat and must leave the result untouched.
		Generator[] stack =
		{
			new Generator { type = Generator.GeneratorType.level, level_amount = 250, heightOpacity = 0.5f },
			new Generator { type = Generator.GeneratorType.level, applyHeight = false, applySplat = false },
			new Generator { type = Generator.GeneratorType.curve, curve = Curve(125, 0, 133, 16) },
			new Generator { type = Generator.GeneratorType.texture, applySplat = true, splat = 1, texture_height = Curve(0, 0, 14, 1), texture_incline = Curve(0, 0, 90, 1) },
		};

		Generator.Generate(stack, heights, splats);

		// x + 125 through the curve gives 2x; the step of 2 a cell is an incline of atan(2).
		for (int x = 0; x < 8; x++)
			Assert.Equal(2 * x, heights[x, 4], 3);
		// The expected weight is the height curve times the incline curve: at x = 3 the height is
		// 6, giving 6/14, times atan(2) in degrees over 90.
		Assert.Equal(6 / 14f * (float)(Math.Atan(2) * 180 / Math.PI / 90), splats[3, 4, 1], 4);
		Assert.Equal(0, splats[0, 4, 1]);
	}

	[Fact]
	public void HeightmapAddsEachPixelsRedToItsOwnCellInsideTheRect ()
	{
		Texture2D texture = new Texture2D(4, 2);
		Color[] pixels = new Color[8];
		for (int i = 0; i < 8; i++)
			pixels[i] = new Color(i / 10f, 0, 0);
		texture.SetPixels(pixels);
		// Pixels run in rows of 4, bottom row first, so cells (1..3, 1) take pixels 5, 6 and 7,
		// whose reds are 0.5, 0.6 and 0.7.
		Matrix heights = new Matrix(new CoordRect(1, 1, 3, 1), 1);

		new Generator().Heightmap_Generate(heights);
		Assert.Equal(new float[3], heights.array);

		new Generator { texture = texture }.Heightmap_Generate(heights);
		Assert.Equal(new[] { 0.5f, 0.6f, 0.7f }, heights.array);
	}

	[Fact]
	public void ErosionWearsAPeakDownAndPaintsSedimentBelowIt ()
	{
		// A cone 20 units high on a plane tilted by 0.1 a cell, worn by water alone.
		Matrix heights = new Matrix(40, 40, 1);
		Matrix splats = new Matrix(40, 40, 2);
		for (int x = 0; x < 40; x++)
			for (int z = 0; z < 40; z++)
			{
				// The cone rises 20 at the centre and falls 2 a cell, so it ends 10 cells out.
				heights[x, z] = 0.1f * x + Math.Max(0, 20 - 2 * (float)Math.Sqrt((x - 20) * (x - 20) + (z - 20) * (z - 20)));
				splats[x, z, 0] = 1;
			}
		Matrix before = new Matrix(heights.rect, 1);
		before.Copy(heights);

		Generator.Generate(new[] { new Generator { type = Generator.GeneratorType.erosion, wind_amount = 0, applySplat = true, splat = 1 } }, heights, splats);

		Assert.True(heights[20, 20] < before[20, 20]);
		float sumBefore = 0, sumAfter = 0;
		for (int i = 0; i < heights.array.Length; i++)
		{
			sumBefore += before.array[i];
			sumAfter += heights.array[i];
		}
		Assert.True(sumAfter < sumBefore);
		bool settledBelow = false;
		for (int x = 0; x < 40; x++)
			for (int z = 0; z < 40; z++)
				settledBelow |= splats[x, z, 1] > 0 && heights[x, z] > before[x, z] && before[x, z] < 10;
		Assert.True(settledBelow);
	}
}
