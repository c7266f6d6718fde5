/*
 * Reads coin prices from the in-app data, refreshes the user's coin count from "user/info" into
 * UserPreferences, and buys items through the receipt check. The constructor starts a refresh at
 * once with an empty callback.
 */
using UnityEngine;
using System.Collections;
using System;

namespace BookStore
{
	public class CoinsManager {
		Structure.Data data;

		public CoinsManager (Structure.Data data)
		{
			this.data = data;
			RefreshCoinsCount (res =>{});
		}

		public int CurentCoins {
			get { return UserPreferences.instance.Coins; }
		}

		public int GetPrice (string id)
		{
			// A null, empty or unknown id has price 0.
			if (!string.IsNullOrEmpty (id) && data.inApps.ContainsKey (id)) {
				return data.inApps [id].coins;
			}
			return 0;
		}

		public void RefreshCoinsCount (Action<bool> onComplete)
		{
			// A reply without "result" reports false and leaves the stored coin count unchanged.
			AccountManager.instance.SendDataRequestToServer (new string[]{ "user/info" }, null, true, (obj) => {
				Hashtable ht = obj as Hashtable;
				if (ht != null && ht.ContainsKey ("result")) {
					Hashtable result = ht ["result"] as Hashtable;
					// A result without "coins" sets the stored count to 0.
					int coins = result.Get<int> ("coins", 0);
					NDebug.Log ("RefreshCoinsCount : "+coins);

					UserPreferences.instance.Coins = coins;

					if(onComplete != null){
						onComplete(true);
					}
				} else {
					if(onComplete != null){
						onComplete(false);
					}
				}

            },(error)=> {
                NDebug.Log ("RefreshCoinsCount false");
                if (onComplete != null) {
                    onComplete (false);
				}
			});
		}

		public void BuyBookByCoins (string inapID, Action<bool> onComplete)
		{
			NDebug.Log ("ByBookByCoins : "+inapID);
			// Only isSuccess reaches the caller; the other values are only logged.
			AccountManager.instance.CheckReceipt (null, inapID, (bool isSuccess, bool isChecked, int receiptId, string errorText) => {
				if (onComplete != null) {
					onComplete (isSuccess);
				}
				NDebug.Log ("isSuccess : "+isSuccess+" isChecked : "+isChecked+" receiptId : "+receiptId);
			}, true, true);

		}
		
	}

}
