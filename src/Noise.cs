/*
 * Fractal value noise for the noise generator, and the cheap random that Matrix.Scatter uses.
 * The noise depends on the cell coordinates alone, so dabs that touch join without a seam.
 */
using System;

namespace ErosionBrushPlugin
{
	public static class Noise
	{
		private static uint randomState = 2463534242;

		/// <summary>
		/// Sums octaves of smooth noise: the first with features size cells wide, each next one
		/// half as wide with its amplitude times detail, while features stay at least a cell wide.
		/// The sum is divided by the total amplitude, so it stays within 0..1 around 0.5.
		/// </summary>
		public static float Fractal (int x, int z, float size, float detail)
		{
			float result = 0;
			float amplitude = 1;
			float totalAmplitude = 0;
			for(int octave=0; size>=1; octave++)
			{
				result += Smooth(x/size, z/size, octave)*amplitude;
				totalAmplitude += amplitude;
				amplitude *= detail;
				size /= 2;
			}
			return totalAmplitude>0 ? result/totalAmplitude : 0.5f;
		}

		// Random values at whole coordinates, blended with a smoothstep between them.
		private static float Smooth (float x, float z, int octave)
		{
			int ix = (int)Math.Floor(x);
			int iz = (int)Math.Floor(z);
			float tx = x-ix; tx = tx*tx*(3-2*tx);
			float tz = z-iz; tz = tz*tz*(3-2*tz);
			float bottom = Hash(ix,iz,octave)*(1-tx) + Hash(ix+1,iz,octave)*tx;
			float top = Hash(ix,iz+1,octave)*(1-tx) + Hash(ix+1,iz+1,octave)*tx;
			return bottom*(1-tz) + top*tz;
		}

		// A value in [0, 1) from the lattice point and the octave, the same on every call.
		private static float Hash (int x, int z, int octave)
		{
			unchecked
			{
				uint h = (uint)x*73856093u ^ (uint)z*19349663u ^ (uint)octave*83492791u;
				h ^= h >> 16;
				h *= 0x7feb352d;
				h ^= h >> 15;
				h *= 0x846ca68b;
				h ^= h >> 16;
				return (h >> 8) / 16777216f;
			}
		}

		/// <summary>
		/// A pseudo-random value in [0, 1) from a xorshift state kept between calls.
		/// </summary>
		public static float FastRandom ()
		{
			randomState ^= randomState << 13;
			randomState ^= randomState >> 17;
			randomState ^= randomState << 5;
			return (randomState >> 8) / 16777216f;
		}
	}
}
