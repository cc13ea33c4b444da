/*
 * Stands in for the engine (UnityEngine): a texture as a plain array of pixels in rows of width,
 * bottom row first. Nothing is loaded from disk or sent to a GPU.
 */
namespace UnityEngine
{
	public class Texture2D
	{
		private Color[] pixels;

		public int width { get; private set; }
		public int height { get; private set; }

		public Texture2D (int width, int height)
		{
			this.width = width;
			this.height = height;
			pixels = new Color[width * height];
		}

		public Color[] GetPixels ()
		{
			return (Color[])pixels.Clone();
		}

		public void SetPixels (Color[] colors)
		{
			pixels = (Color[])colors.Clone();
		}
	}
}
