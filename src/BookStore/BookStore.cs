using System.Collections;
using UnityEngine;

namespace BookStore
{
	/// <summary>
	/// The open store. Once its bonuses have loaded it checks them, and so shows the rewards due.
	/// </summary>
	public class BookStore : MonoBehaviour
	{
		public static BookStore instance;
		public Structure.Data data;
		public BonusRewardController bonusRewardController;
		public UI.BooksM4View booksM4View;

		void Awake()
		{
			instance = this;
		}

		void Start()
		{
			StartCoroutine(CheckBonusesWhenLoaded());
		}

		IEnumerator CheckBonusesWhenLoaded()
		{
			while (data.bonusManager.IsBonusesEmpty)
				yield return null;
			bonusRewardController.CheckBonuses();
		}

		void OnDestroy()
		{
			instance = null;
		}
	}
}
