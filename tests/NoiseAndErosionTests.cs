/*
 * Tests Noise.Fractal for repeatability, range and smoothness, and Erosion.ErosionIteration on
 * durable and on flat ground.
 */
using System;
using ErosionBrushPlugin;
using Xunit;

public class NoiseAndErosionTests
{
	[Fact]
	public void FractalIsRepeatableSmoothAndWithinZeroToOne ()
	{
		double near = 0, far = 0;
		for (int x = 0; x < 400; x += 7)
		{
			for (int z = 0; z < 400; z += 7)
			{
				float value = Noise.Fractal(x, z, 200, 0.5f);
				Assert.Equal(value, Noise.Fractal(x, z, 200, 0.5f));
				Assert.InRange(value, 0, 1);
				near += Math.Abs(Noise.Fractal(x + 1, z, 200, 0.5f) - value);
				far += Math.Abs(Noise.Fractal(x + 200, z + 200, 200, 0.5f) - value);
			}
		}
		Assert.True(near * 5 < far);
	}

	[Fact]
	public void DurableTerrainIsWornByWindAloneAndFlatTerrainStaysFlat ()
	{
		float[] hills = new float[30 * 30];
		for (int i = 0; i < hills.Length; i++)
			hills[i] = 50 * Noise.Fractal(i % 30, i / 30, 10, 0.5f);
		float[] heights = (float[])hills.Clone();
		float[] sediments = new float[heights.Length];
		// Durability 1 makes every cut (capacity − load) × 0, so no load builds up and nothing
		// settles. With no wind, the hills stay exactly as they were.
		Erosion.ErosionIteration(heights, sediments, 30, 30, 1, 1, 0.5f, 3, 0);
		Assert.Equal(hills, heights);

		// A spike 4 above its flat neighbours goes half way down to their mean.
		float[] flat = new float[30 * 30];
		Array.Fill(flat, 7);
		heights = (float[])flat.Clone();
		heights[15 * 30 + 15] = 11;
		Erosion.ErosionIteration(heights, sediments, 30, 30, 1, 1, 0.5f, 3, 0.5f);
		// The spike's four drops of 4 average 4, and times wind 0.5 that lowers it by 2. Its
		// neighbours sit below their mean and keep their height.
		Assert.Equal(9, heights[15 * 30 + 15]);
		heights[15 * 30 + 15] = 7;
		Assert.Equal(flat, heights);

		Erosion.ErosionIteration(heights, sediments, 30, 30, 0.9f, 1, 0.5f, 3, 0.75f);
		Assert.Equal(flat, heights);
		// None of the three passes settled anything, so sediments stays all zero.
		Assert.Equal(new float[heights.Length], sediments);
	}
}
