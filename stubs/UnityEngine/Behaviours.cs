/*
 * Stands in for the engine (UnityEngine): the component base, the transform and the edit-mode
 * attribute, as plain types with nothing behind them. No scene, editor or game object.
 */
namespace UnityEngine
{
	public class ExecuteInEditModeAttribute : System.Attribute
	{
	}

	public class MonoBehaviour
	{
	}

	public class Transform
	{
	}
}
