/*
 * Keeps a preference-backed queue of coin rewards waiting to be shown, and shows them as award
 * windows when no other window is open. CheckBonuses decides what to queue: it claims the install
 * bonus for users not yet updated, shows the one-time books award for updated users, and asks the
 * ad manager for a reward. TryShowReward then takes the newest queued entry. Shown non-daily
 * rewards leave a "<id>_used" marker, so they are dropped if queued again.
 */
using UnityEngine;
using System.Collections;

namespace BookStore
{
	public class BonusRewardController : MonoBehaviour
	{
		/// <summary>
		/// Converts to and from a Hashtable with "bonusId" and "coins" keys, the form stored in the
		/// queue.
		/// </summary>
		public class RewardToShow
		{
			public int coins;
			public string bonusId;

			public RewardToShow()
			{
			}
			public RewardToShow(Hashtable ht)
			{
				SetHashtable(ht);
			}

			public Hashtable GetHashtable()
			{
				Hashtable ht = new Hashtable ();
				ht.Add ("bonusId", bonusId);
				ht.Add ("coins", coins);
				return ht;
			}

			public void SetHashtable(Hashtable ht)
			{
				coins =  ht.Get<int> ("coins", 0);
				bonusId = ht.Get<string> ("bonusId", string.Empty);
			}
		}
		BookStore bookstore;
		private const string PREFS_KEY = "reward_to_show";

		private void Start ()
		{
			bookstore = BookStore.instance;
		}

		public void SetRewardToShow(string bonusID, int coins)
		{
			ArrayList arr = UserPreferences.instance.prefs.Get (PREFS_KEY, new ArrayList ());

			// A bonus already queued is not added twice, even with a different coin amount.
			foreach (Hashtable item in arr) {
				RewardToShow queued = new RewardToShow (item);
				if (queued.bonusId == bonusID) {
					return;
				}
			}

			RewardToShow reward = new RewardToShow ();
			reward.coins = coins;
			reward.bonusId = bonusID;

			arr.Add (reward.GetHashtable());
			UserPreferences.instance.prefs.Set (PREFS_KEY, arr);
			UserPreferences.instance.prefs.Save();
		}


		public RewardToShow GetNextRewardToShow()
		{
			ArrayList arr = UserPreferences.instance.prefs.Get (PREFS_KEY, new ArrayList ());
			if (arr.Count == 0) {
				return null;
			}
			// Takes the last entry, so the most recently queued reward shows first.
			return new RewardToShow(arr[arr.Count-1] as Hashtable);
		}
		public void RewardShowed(string bonusId)
		{
			ArrayList arr = UserPreferences.instance.prefs.Get (PREFS_KEY, new ArrayList ());
			// Walks backwards so RemoveAt does not skip the entry after a removed one. Every entry
			// with this id is removed.
			for (int i = arr.Count - 1; i >= 0; i--) {
				RewardToShow queued = new RewardToShow (arr[i] as Hashtable);
				if (queued.bonusId == bonusId) {
					arr.RemoveAt (i);
				}
			}
			if (bonusId != bookstore.data.bonusManager.GetKey (BonusManager.BonusType.DailyBonus)) {
				UserPreferences.instance.prefs.Set (bonusId + "_used", true);
			}
			UserPreferences.instance.prefs.Set (PREFS_KEY, arr);
			UserPreferences.instance.prefs.Save ();
		}

		/// <summary>
		/// Check bonuses added to show list
		/// </summary>
		public void CheckBonuses(bool tryShowReward = true)
		{
			if (!global::BookStore.M5A.Misc.InternetAvailable())
			{
				return;
			}
			BonusManager bonusManager = bookstore.data.bonusManager;

            if (!UserPreferences.instance.UserM4Updated && bonusManager.CheckAvailable(BonusManager.BonusType.FirstTime))
            {
            	bonusManager.UseBonus(BonusManager.BonusType.FirstTime, (val) =>
				{
					if (val)
					{
						SetRewardToShow(bonusManager.GetKey(BonusManager.BonusType.FirstTime), bonusManager.GetCoins(BonusManager.BonusType.FirstTime) );
						TryShowReward();
					}
				});
				// Returns after starting the claim, so the remaining checks wait for a later call.
				return;
            }

            if (UserPreferences.instance.UserM4Updated && !UserPreferences.instance.UserM4UpdatedAwardShowed)
            {
                UserPreferences.instance.UserM4UpdatedAwardShowed = true;

                M5A.WindowsController.ShowBooksAward();
                return;
            }

			if (AD.ADManager.instance != null) {
				// Runs asynchronously and tries to show a reward after its answer, in addition to
				// the immediate attempt below.
				AD.ADManager.instance.CheckReward ((res, ads) => {
					if (res && ads != null) {
						SetRewardToShow (ads.BonusID, ads.Coins);
					}
					TryShowReward ();
				});
			}



			if (tryShowReward) {
				TryShowReward ();	
			}		
		}

		public void TryShowReward()
		{
			BonusManager bonusManager = bookstore.data.bonusManager;
			RewardToShow reward = GetNextRewardToShow ();
			if (reward == null) {
				return;
			}
			int coins = reward.coins;
			string bonusId = reward.bonusId;
			// Daily rewards recur, so only other bonuses are blocked by the "_used" marker; a used
			// reward queued again is dropped and the next one is tried.
			if (bonusId != bonusManager.GetKey (BonusManager.BonusType.DailyBonus)) {
				if (UserPreferences.instance.prefs.HasKey (bonusId + "_used")) {
					RewardShowed (bonusId);
					TryShowReward ();
					return;
				}
			}

			// Entries with 0 coins, or found while a window is open, stay queued for a later call.
			if (coins > 0 && !BasePopupM4.windowIsActive && !M5A.WindowBase.windowIsActive) 
			{
				if (bonusId == bonusManager.GetKey(BonusManager.BonusType.FirstTime))
				{
					M5A.WindowsController.ShowCoinsAwardFirst(coins);
				}
				else
				{
					M5A.WindowsController.ShowCoinsAward(coins);
				}
				RewardShowed (bonusId);
				bookstore.booksM4View.RefreshCoins ();
			}
		}
	}

}
