/*
 * Stands in for the engine (UnityEngine): a curve through the keys that the caller adds, straight
 * between keys and flat beyond the first and last; 0 with no keys.
 */
using System.Collections.Generic;

namespace UnityEngine
{
	public class AnimationCurve
	{
		private readonly SortedList<float, float> keys = new SortedList<float, float>();

		public int AddKey (float time, float value)
		{
			keys[time] = value;
			return keys.IndexOfKey(time);
		}

		public float Evaluate (float time)
		{
			if (keys.Count == 0) return 0;
			if (time <= keys.Keys[0]) return keys.Values[0];
			for (int i = 1; i < keys.Count; i++)
			{
				if (time <= keys.Keys[i])
				{
					float t = (time - keys.Keys[i - 1]) / (keys.Keys[i] - keys.Keys[i - 1]);
					return keys.Values[i - 1] + (keys.Values[i] - keys.Values[i - 1]) * t;
				}
			}
			return keys.Values[keys.Count - 1];
		}
	}
}
