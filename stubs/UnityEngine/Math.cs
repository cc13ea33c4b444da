/*
 * Stands in for the engine (UnityEngine): the colour, vector and math members that the plug-in
 * calls, as plain value types.
 */
namespace UnityEngine
{
	public struct Color
	{
		public float r, g, b, a;

		public Color (float r, float g, float b, float a = 1)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	public struct Vector2
	{
		public float x, y;

		public Vector2 (float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public float magnitude { get { return (float)System.Math.Sqrt(x * x + y * y); } }

		public static Vector2 operator - (Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
		public static Vector2 operator * (Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3 (float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public float magnitude { get { return (float)System.Math.Sqrt(x * x + y * y + z * z); } }

		public static Vector3 operator - (Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator / (Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
	}

	public static class Mathf
	{
		public const float Rad2Deg = (float)(180 / System.Math.PI);

		public static int Max (int a, int b) { return System.Math.Max(a, b); }
		public static float Max (float a, float b) { return System.Math.Max(a, b); }
		/// <summary>
		/// An empty array throws here, because Enumerable.Max throws on an empty sequence; Unity's
		/// Mathf.Max returns 0 for no values.
		/// </summary>
		public static float Max (params float[] values) { return System.Linq.Enumerable.Max(values); }
		public static int Min (int a, int b) { return System.Math.Min(a, b); }
		public static float Abs (float f) { return System.Math.Abs(f); }
		public static float Atan (float f) { return (float)System.Math.Atan(f); }
		public static float Pow (float f, float p) { return (float)System.Math.Pow(f, p); }
		public static float Clamp01 (float value) { return System.Math.Clamp(value, 0f, 1f); }
	}
}
