using UnityEngine;

namespace BookStore
{
	/// <summary>
	/// The project's log, written to Debug.Log.
	/// </summary>
	public static class NDebug
	{
		public static void Log(object message)
		{
			Debug.Log(message);
		}

		public static void Log(string label, object value)
		{
			Debug.Log(label + ": " + value);
		}
	}
}
