/*
 * Represents one server-defined bonus: its reward in coins, whether it can be claimed now, and the
 * call that claims it. A one-time bonus is available until its "bonus_<key>" preference is set. A
 * repeating bonus becomes available when server time passes the last claim time plus the interval.
 * UseBonus sends "bonuses/action" and, on success, logs an event and sets the used flag.
 */
using System.Collections;
using System.Collections.Generic;
using System;

namespace BookStore
{
	public class Bonus
	{
		public string Key { get; private set; }

        public string PrefsKey { get { return string.Format("bonus_{0}", Key); } }

        public bool Used { get { return UserPreferences.instance.prefs.Get<bool> (PrefsKey, false); } }
        

        bool once = false;
        public int Coins { get; private set; }
        string purchasable;
        int interval = 0;
		int time;

		/// <summary>
		/// With a null ht every setting keeps its field default, so once is false and the bonus
		/// repeats with interval 0. Coins stays 0 unless purchasable names a known in-app entry.
		/// </summary>
		public Bonus(string key, Hashtable ht, Structure.Data data)
		{
			Key = key;

			Busy = false;

			if (ht != null)
			{
				// A missing "once" entry means one-time.
				once = ht.Get("once", true);
				purchasable = ht.Get("purchasable", string.Empty);
				interval = ht.Get("interval", 0);
				if (!string.IsNullOrEmpty(purchasable) && data.inApps.ContainsKey(purchasable))
				{
					Coins = data.inApps[purchasable].coins;
				}
			}
		}
       

        public bool Available{
			get {
				if (once) {
					return !Used;
				} else {
					// Example: time 1000 and interval 600 make it available once server time is
					// above 1600. Before SetTime is called, time is 0.
					return UserPreferences.instance.CurrentServerTime > (time + interval);
				}
			}
		}

		public bool Busy {
			get;
			private set;
		}

		public void SetTime(int time)
		{
			this.time = time;
		}

		public void SetUsed()
		{
			UserPreferences.instance.prefs.Set (PrefsKey, true);
            UserPreferences.instance.prefs.dirty = true;
			UserPreferences.instance.Save ();
		}

		public void UseBonus(Action<bool> onComplete)
		{
			// A call while a claim is in flight reports failure and sends nothing.
			if (Busy)
			{
				if (onComplete != null)
					onComplete(false);
				return;
			}
			NDebug.Log ("UseBonus");
			// Cleared in the reply callback on both success and failure, so the next call can
			// proceed.
			Busy = true;
			SendBonusToServer(res=>{
				if (res) {
					Hashtable ht = new Hashtable ();
					ht.AddValue ("key", Key);
					ht.AddValue ("coins", Coins);
					UserPreferences.instance.SetEvent ("bonus/used",additionalData:ht);
					SetUsed ();
				}
				Busy = false;
				if (onComplete != null)
				{
					onComplete(res);
				}
			});
		}

        void SendBonusToServer(Action<bool> onComplete)
        {
            Hashtable ht = new Hashtable();
            ht.Add("platform", AccountManager.instance.platform);
            ht.Add("action", Key);
            // Local time of day in whole seconds, not a Unix time: 13:00 gives 46800.
            ht.Add("time", (int)DateTime.Now.TimeOfDay.TotalSeconds);
            AccountManager.instance.SendDataRequestToServer(new string[] { "bonuses/action" }, new Hashtable[] { ht }, true, (objectData) =>
            {
                // Only the daily bonus records its claim time, and only when the result names
                // "dailybonus".
                if (Key == "dailybonus")
                {
                    Hashtable reply = objectData as Hashtable;
                    Hashtable result = reply["result"] as Hashtable;
                    if (result != null)
                    {
                        foreach (KeyValuePair<string, object> item in result.ToDictionary())
                        {
                            if (item.Key == "dailybonus")
                            {
                                UserPreferences.instance.LastDailyBonusReceive = UserPreferences.instance.UnixTimeNow();
                            }
                        }
                    }
                }
                // A reply that carries an error in place of a result is a refused claim.
                if (onComplete != null)
                {
                    onComplete((objectData as Hashtable)?.ContainsKey("result") == true);
                }
            }, (error) =>
            {
                if (onComplete != null)
                {
                    onComplete(false);
                }
            });
        }
    }
}
