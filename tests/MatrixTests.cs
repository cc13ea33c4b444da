/*
 * Tests Matrix on its own: rescaling the rect, normalized splat painting, export to colours, point
 * scattering and a line search by height.
 */
using System;
using ErosionBrushPlugin;
using UnityEngine;
using Xunit;

public class MatrixTests
{
	[Fact]
	public void UpscaleThenDownscaleComesBackToTheSameRect ()
	{
		Matrix matrix = new Matrix(new CoordRect(10, 20, 8, 6), 2);
		Matrix upscaled = matrix.Upscale(2);
		Assert.True(upscaled.rect == new CoordRect(20, 40, 16, 12));
		Assert.True(upscaled.Downscale(2).rect == matrix.rect);
	}

	[Fact]
	public void AddSplatNormalizedKeepsTheWeightsSummingToOne ()
	{
		Matrix splats = new Matrix(new CoordRect(3, 4, 2, 2), 3);
		splats[4, 5, 0] = 0.5f;
		splats[4, 5, 1] = 0.3f;
		splats[4, 5, 2] = 0.2f;
		splats.AddSplatNormalized(4, 5, 1, 0.4f);
		// The other weights shrink by 1 − 0.4: layer 1 becomes 0.3 × 0.6 + 0.4 = 0.58, layer 0
		// becomes 0.3 and layer 2 becomes 0.12, still summing to 1.
		Assert.Equal(0.3f * 0.6f + 0.4f, splats[4, 5, 1], 5);
		Assert.Equal(1, splats[4, 5, 0] + splats[4, 5, 1] + splats[4, 5, 2], 5);
	}

	[Fact]
	public void ToColorsGivesEachCellsValueAtItsIndex ()
	{
		Matrix matrix = new Matrix(2, 2, 2);
		// Eight values fill a 2 by 2 grid of two layers; only the first layer's four are checked
		// against the colours, which go into the array passed in.
		matrix.array = new[] { 0.1f, 0.2f, 0.3f, 0.4f, 9, 9, 9, 9 };
		Color[] colors = new Color[4];
		Assert.Same(colors, matrix.ToColors(colors));
		for (int i = 0; i < 4; i++)
		{
			Assert.Equal(matrix.array[i], colors[i].r);
			Assert.Equal(matrix.array[i], colors[i].b);
			Assert.Equal(1, colors[i].a);
		}
		Assert.Equal(4, matrix.ToColors().Length);
	}

	[Fact]
	public void ScatterReturnsDistinctPointsInsideTheMatrixApart ()
	{
		Matrix matrix = new Matrix(new CoordRect(100, 50, 40, 30), 1);
		Vector3[] points = matrix.Scatter(30, 5);
		Assert.True(points.Length >= 10);
		for (int i = 0; i < points.Length; i++)
		{
			Assert.InRange(points[i].x, 100, 139.999f);
			Assert.InRange(points[i].z, 50, 79.999f);
			for (int j = 0; j < i; j++)
				Assert.True((points[i] - points[j]).magnitude >= 5);
		}
	}

	[Fact]
	public void PointByHeightInLineFindsTheCellClosestToTheLevel ()
	{
		Matrix matrix = new Matrix(new CoordRect(0, 0, 5, 1), 1);
		matrix.array = new[] { 0.1f, 0.5f, 0.9f, 0.3f, 0.7f };
		// 0.9 at x = 2 is the nearest value to 0.85, and the point is given as x, height, z.
		Assert.Equal(new Vector3(2, 0.9f, 0), matrix.PointByHeightInLine(0.85f, 0, true));
	}
}
