using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BookStore.M5A
{
	/// <summary>
	/// A window of the store: shown by activating its object. windowIsActive is true while any
	/// window is shown.
	/// </summary>
	public class WindowBase : MonoBehaviour
	{
		static readonly List<WindowBase> shown = new List<WindowBase>();
		public Text text;

		public static bool windowIsActive
		{
			get { return shown.Count > 0; }
		}

		public void Show()
		{
			gameObject.SetActive(true);
			NDebug.Log("Window shown", name);
			if (!shown.Contains(this))
				shown.Add(this);
		}

		public void Hide()
		{
			shown.Remove(this);
			gameObject.SetActive(false);
		}

		void OnDestroy()
		{
			shown.Remove(this);
		}
	}
}
