/*
 * Holds the bonuses the server offers, keyed by bonus name, and routes availability checks, claims
 * and coin lookups to them. The constructor starts a "bonuses/all" load. Each reply adds any new
 * bonus keys, sets the claim time for the daily bonus and marks other claimed bonuses as used.
 * BonusType maps to and from the server keys, and every unknown key reads as the daily bonus. A
 * separate queue of window keys, "win_to_show", is kept in preferences and read oldest first.
 */
using System.Collections.Generic;
using System.Collections;
using System;

namespace BookStore
{

	public class BonusManager
	{
		public enum BonusType{Rate, Register, DailyBonus, FirstTime}
        Structure.Data data;
        public Action<bool> checkUrlAction;
        /// <summary>
        /// inUpdate and _isLoadingBonuses are set together at request start and cleared together in
        /// both callbacks. While either is set, GetAllBonuses returns at once without calling
        /// onComplete.
        /// </summary>
        public bool inUpdate;
        bool _isLoadingBonuses = false;
		Dictionary<string, Bonus> dictBonus = new Dictionary<string, Bonus>();

        public BonusManager(Structure.Data data)
		{
			this.data = data;
			GetAllBonuses(res=>{NDebug.Log("GetAllBonuses : "+res);});
		}

		public bool IsBonusesEmpty{
			get {
				return dictBonus.Count == 0;
			}
		}

		public void GetAllBonuses(Action<bool> onComplete)
        {
            if (inUpdate)
            {
                return;
            }

            if (_isLoadingBonuses)
            {
                return;
            }
            _isLoadingBonuses = true;


            Hashtable ht = new Hashtable();
            ht.Add("platform", AccountManager.instance.platform);

            inUpdate = true;

            AccountManager.instance.SendDataRequestToServer(new string[] { "bonuses/all" }, new Hashtable[] { ht }, true, (objectData) =>
            {
                Hashtable reply = objectData as Hashtable;

                Hashtable result = reply["result"] as Hashtable;
                if (result != null)
                {
                    Hashtable availableBonusesHt = result["available_bonuses"] as Hashtable;
                    if (availableBonusesHt != null)
                    {
                        foreach (KeyValuePair<string, object> item in availableBonusesHt.ToDictionary())
                        {
                            // Each key maps to an array of entries. Only the first entry builds a
                            // Bonus, and a key already present is never replaced, so later loads
                            // do not change its coins or settings.
                            ArrayList entries = (ArrayList)item.Value;
                            foreach (Hashtable bonusData in entries)
                            {
                                if (!dictBonus.ContainsKey(item.Key))
                                {
                                    dictBonus.Add(item.Key, new Bonus(item.Key, bonusData, data));
                                }
                            }

                        }
                    }
                    Hashtable userBonuses = result["user_bonuses"] as Hashtable;
                    if (userBonuses != null)
                    {
                        foreach (KeyValuePair<string, object> item in userBonuses.ToDictionary())
                        {
                            // The daily bonus gets its last claim time; every other listed key
                            // counts as claimed.
                            if (item.Key == "dailybonus")
                            {
                                Hashtable htVal = item.Value as Hashtable;

                                if (dictBonus.ContainsKey(item.Key))
                                {
                                    Bonus bonus = dictBonus[item.Key];

                                    if (htVal != null)
                                    {
                                        int time = htVal.Get<int>("time", 0);
                                        bonus.SetTime(time);
                                    }
                                }
                            }
                            else
                            {
                                if (dictBonus.ContainsKey(item.Key))
                                {
                                    dictBonus[item.Key].SetUsed();
                                }

                                if (item.Key == "rateonstore")
                                {
                                    // A claimed store rating is also recorded in Preferences.
                                    Preferences.instance.RateUs = true;
                                    Preferences.instance.Save();

                                }
                            }
                        }
                    }
                }
                // True when any bonus is known, including bonuses from earlier loads.
                bool ret = dictBonus.Count > 0;
                inUpdate = false;
                _isLoadingBonuses = false;
                if (onComplete != null)
                {
                    onComplete(ret);
                }
            }, (error) =>
            {
                // A failed request clears both flags so a later call can retry.
                _isLoadingBonuses = false;
                inUpdate = false;
                if (onComplete != null)
                {
                    onComplete(false);
                }
            });
        }

		BonusType GetBonusTypeByKey(string key)
		{
			if (key == "register") {
				return BonusType.Register;
			} else if (key == "rateonstore") {
				return BonusType.Rate;
			} else if (key == "install") {
				return BonusType.FirstTime;
			} else {
				// Any other key, including null, falls to DailyBonus.
				return BonusType.DailyBonus;
			}
		}

		public string GetKey(BonusType type)
		{
			if (type == BonusType.Register) {
				return "register";
			} else if (type == BonusType.Rate) {
				return "rateonstore";
			} else if (type == BonusType.FirstTime) {
				return "install";
			} else {
				return "dailybonus";
			}
		}
			

		/// <summary>
		/// Shows the oldest queued window first. A key that is not a loaded bonus gives 0 coins.
		/// </summary>
		public int GetBonusRewardToShow(out BonusType type)
		{
			var arr = UserPreferences.instance.prefs.Get<ArrayList>("win_to_show", new ArrayList());
			if (arr.Count > 0) {
				string bonusID = arr[0] as string;
				type = GetBonusTypeByKey(bonusID);
				return GetCoins(bonusID);
			}
			else
			{
				type = BonusType.DailyBonus;
				return 0;
			}
		}

		public void SetWindowToShow(BonusType type)
		{
			// Appends the key only when it is absent, so each window is queued at most once and
			// the queue keeps call order.
			string bonusID = GetKey (type);
			var arr = UserPreferences.instance.prefs.Get<ArrayList> ("win_to_show", new ArrayList ());
			foreach (string item in arr) {
				if (item == bonusID) {
					return;
				}
			}
			arr.Add (bonusID);
			UserPreferences.instance.prefs.Set ("win_to_show", arr);
			UserPreferences.instance.Save ();

		}

		public void SetWindowShowed(BonusType type)
		{
			string bonusID = GetKey (type);
			var arr = UserPreferences.instance.prefs.Get<ArrayList> ("win_to_show", new ArrayList ());
			// Removes only the first match. The list is written back even when nothing matched.
			for (int i = 0; i < arr.Count; i++) {
				if ((string)arr [i] == bonusID) {
					arr.RemoveAt (i);
					break;
				}
			}
			UserPreferences.instance.prefs.Set ("win_to_show", arr);
			UserPreferences.instance.Save ();
		}

		/// <summary>
		/// Check bonus - is it available for use ?
		/// </summary>
        public bool CheckAvailable(BonusType type, bool force = false)
		{
			return CheckAvailable (GetKey (type),force);
        }
		public bool CheckAvailable(string bonusId, bool force = false)
		{
            // Offline, every bonus reads as unavailable unless force is set.
            if (!global::BookStore.M5A.Misc.InternetAvailable() && !force)
            {
                return false;
            }
			if (dictBonus.ContainsKey(bonusId)) {
				return dictBonus [bonusId].Available;
			} else {
				return false;
			}
		}

		public void UseBonus(BonusType type, Action<bool> onComplete){
			// The type-specific events fire after the caller's callback, whatever the result.
			UseBonus (GetKey(type), res=>{
				if (onComplete != null) {
					onComplete(res);
				}
				if (type == BonusType.Rate) {
					UserPreferences.instance.SetEvent ("bonus/rate");
				}
                if (type == BonusType.Register) {
                    UserPreferences.instance.SetEvent ("bonus/login");
                }
                if (type == BonusType.DailyBonus) {
                    UserPreferences.instance.SetEvent ("bonus/day");
                }
			});
		}

		public void UseBonus(string bonusId, Action<bool> onComplete){
			if (CheckAvailable (bonusId)) {
				dictBonus[bonusId].UseBonus (res=>{
					if (res) {
						UserPreferences.instance.SetEvent ("bonus/"+bonusId);
						// Reloads the bonus list so the used flags and daily time follow the
						// server. The reload is skipped if a load is already running.
						GetAllBonuses(val=>{});
					}
					if (onComplete != null) {
						onComplete(res);
					}
				});
			}
			else{
				if (onComplete != null) {
					onComplete (false);
				}
			}
		}

		public int GetCoins(BonusType type)
        {
            return GetCoins(GetKey(type));
        }
		/// <summary>
		/// Unknown keys give 0 coins; BonusUsed below likewise gives false for them.
		/// </summary>
		public int GetCoins(string bonusID)
		{
			if (dictBonus.ContainsKey (bonusID)) {
				return dictBonus [bonusID].Coins;
			}
			return 0;
		}

		public bool BonusUsed(string bonusID)
		{
			if (dictBonus.ContainsKey (bonusID)) {
				return dictBonus [bonusID].Used;
			}
			return false;
		}
		public bool BonusUsed(BonusType type)
		{
			return BonusUsed (GetKey (type));
		}

	}


}
