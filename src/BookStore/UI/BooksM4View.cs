using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BookStore.UI
{
	/// <summary>
	/// The store's book list, with the user's coins above it.
	/// </summary>
	public class BooksM4View : MonoBehaviour
	{
		public Text coinsText;
		public readonly List<GameObject> slots = new List<GameObject>();

		/// <summary>
		/// Asks the server for the balance first; the stored count shows even if that fails.
		/// </summary>
		public void RefreshCoins()
		{
			M5.ScenesManager.instance.data.coinsManager.RefreshCoinsCount(success =>
			{
				coinsText.text = UserPreferences.instance.Coins.ToString();
			});
		}

		/// <summary>
		/// Adds an empty slot, where a banner stood, at the end of the list.
		/// </summary>
		public void CreateEmpty()
		{
			GameObject slot = new GameObject("Empty");
			slot.transform.SetParent(transform);
			slots.Add(slot);
		}
	}
}
