/*
 * UserPreferences.cs
 * Class that stores user settings
*/

using UnityEngine;
using System;
using System.Collections;
using I2.Loc;
using System.Collections.Generic;
using BookStore.M5A;

namespace BookStore
{

    public class UserPreferences : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; other scripts reach the user data through it.
        /// </summary>
        public static UserPreferences instance;
        public MetricEvents metricEvents;
		public event System.Action onLanguageChange;

        /// <summary>
        /// Cache for Language; while empty, the getter reads it again from the global Prefs store.
        /// </summary>
        string curLanguage;
        [HideInInspector]
		public int booksReadCountInSession = 0;

		[System.NonSerialized]
		public Prefs.Data prefs;
		[System.NonSerialized]
		public Prefs.Data bookPrefs;
		/// <summary>
		/// Events are stored here by SetEvent, each under a fresh GUID key, and removed by
		/// RemoveSyncedEvents.
		/// </summary>
		[System.NonSerialized]
		public Prefs.Data prefsToSync;//метрические события, необходимо будет отправлять на сервер
		/// <summary>
		/// Holds only the current upload batch; PrepareToSync clears and refills it, and Save never
		/// writes it.
		/// </summary>
		[System.NonSerialized]
		public Prefs.Data tmpPrefs;//все прочитанные события записываем куда - то, если прошли от сервера, то заменяем prefsToSync

		public bool isStartFromBook = false; 

		/// <summary>
		/// The getter reads the global Prefs store, not prefs, and defaults to "en". The setter
		/// persists the code and switches I2 Localization only when that language is present. It
		/// raises onLanguageChange either way.
		/// </summary>
		public string Language{
            get {
                if (string.IsNullOrEmpty(curLanguage))
                {
                    curLanguage = Prefs.Get<string>("language", "en");
                }
                return curLanguage;
            }
            set {
				if (curLanguage != value)
                {
                    curLanguage = value;
					Prefs.Set ("language", curLanguage);
                    string languageName = LocalizationManager.GetLanguageFromCode(curLanguage);
                    if (LocalizationManager.HasLanguage(languageName))
                    {
                        LocalizationManager.CurrentLanguageCode = curLanguage;
                    }
					if (this.onLanguageChange != null) {
						this.onLanguageChange();
					}
                }
               
            }
        }

        /// <summary>
        /// True once a language was ever saved, which tells an explicit choice apart from the "en"
        /// default.
        /// </summary>
        public bool HasLanguage
        {
            get { return Prefs.HasKey("language"); }
        }

        public bool FirsTimeBooksLoaded
        {
            get
            {
                return prefs.Get<bool>("firs_time_books_loaded", false);
            }
            set
            {
                prefs.Set("firs_time_books_loaded", value);
            }
        }

        //монеты
        public int Coins
        {
            // Uses the same key "coins" as Preferences.Coins but in the "user-prefs" data set;
            // values are not clamped here, and each assignment saves at once.
            get { return prefs.Get<int>("coins", 0); }
            set
            {
                prefs.Set("coins", value);
                Save();
            }
        }

        //имя файла аватара из папки Resources
        public string Avatar
        {
            get { return prefs.Get<string>("avatar", "avatars/avatars_3.png"); }
            set
            {
                if (Avatar != value)
                {
                    prefs.Set("avatar", value);
                    Save();
                }
            }
        }

        // количество показанных диалогов, что оставляют положительные отзывы
        // либо же ходят привести друга (если номер сессии достигнул нужно число)
        public int rateShowCount
        {
            get { return prefs.Get<int>("rate_show_count", 0); }
            set { prefs.Set("rate_show_count", value); }
        }

        // ключ пользователя, устанавливается когда он залогинится
        public string userKey
        {

            get { return prefs.Get<string>("user_key", null); }
            set
            {
                prefs.Set("user_key", value);
                Save();
            }
        }

        // говорит о том, нужно ли отображать диалог по оцениванию
        public bool LikeApp
        {
            get { return prefs.Get<bool>("like_app", true); }
            set { prefs.Set("like_app", value); }
        }

		public string UserID
		{

			get { return  prefs.Get<string>("user_id", String.Empty); }
			set
			{
				prefs.Set("user_id",value);
			}
		}
		public bool isSignedIn
		{

			get { return  prefs.Get<bool>("user_sign_in", false); }
			set
			{
				prefs.Set("user_sign_in",value);
			}
		}

		public string UserEmail
		{

			get { return  prefs.Get<string>("user_email", String.Empty); }
			set
			{
				prefs.Set("user_email",value);
			}
		}

		public bool isSignedWithSocialNetwork
		{

			get { return  prefs.Get<bool>("signed_with_social_network", false); }
			set
			{
				prefs.Set("signed_with_social_network",value);
			}
		}

		//общее количество прочитанных книг, используем для показа дисклеймера при покупке книг внутри
		public int BooksReadCount
		{
			get { return prefs.Get<int>("books_read_count", 0); }
			set 
			{
				// Every assignment adds one to the session counter, whatever value is written.
				booksReadCountInSession++;
				prefs.Set("books_read_count", value); 
			}
		}

		public bool IsBuyingUser
		{
			get { return prefs.Get<bool>("is_buying_user", false); }
			set 
			{ 
				prefs.Set("is_buying_user", value); 
			}
		}

		public bool IsSpendPurchasedCoins
		{
			get { return prefs.Get<bool>("is_spend_purchased_coins", false); }
			set 
			{ 
				prefs.Set("is_spend_purchased_coins", value); 
			}
		}


        // количество сессий
        public int Session
        {
            get { return prefs.Get<int>("app-session", 0); }
            set { prefs.Set("app-session", value); }
        }

        // ежедневный бонус
        public int LastDailyBonusReceive
        {
            get { return prefs.Get<int>("last_daily_bonus_received", 0); }
            set { prefs.Set("last_daily_bonus_received", value); }
        }

        public string OperationSystemInfo
        {
            get
            {
                return GetOperationSystemInfo();
            }
        }

        public bool ShowOfflineDailyBonus
        {
            get
            {
                // True when more than 86400 seconds have passed since the stored time; with the
                // default of 0 it is true on first run.
                int lastDailyBonusReceive = LastDailyBonusReceive;
                int now = UnixTimeNow();
                return ((now - lastDailyBonusReceive) > 24 * 3600);
            }
        }

        void Awake()
        {
            instance = this;
           
            // Init runs first so the data sets exist before MetricEvents or any other code here
            // touches them.
            Init();
			metricEvents = new MetricEvents();
        }
     
        public  void Save()
        {
            // Only dirty data sets are written; tmpPrefs is left out because it is rebuilt from
            // prefsToSync on each GetSyncEvents.
            if (prefs.dirty)
            {
                prefs.Save();
            }

            if (prefsToSync.dirty)
            {
                prefsToSync.Save();
            }

            if (bookPrefs.dirty)
            {
                bookPrefs.Save();
            }
        }

		public bool privacyPolicyAccepted
		{
			get { return prefs.Get<bool>("privacy_Policy_Accepted", false); }
			set 
			{ 
				prefs.Set("privacy_Policy_Accepted", value); 
				Save();
			}
		}

        public void Init()
        {
            // The null check means repeated calls do not reload the data sets over unsaved
            // changes, so Init can also be called before Awake.
            if (prefs == null)
            {
				prefs = Prefs.Load("user-prefs");
				prefsToSync = Prefs.Load("user-prefs-sync");
                bookPrefs = Prefs.Load("user-book-prefs");
				tmpPrefs = Prefs.Load ("user-prefs-tmp",true);
            }
        }

        void OnDisable()
        {
            Save();
            Prefs.Save();
			
        }

		/// <summary>
		/// Lets the first OnApplicationPause call, whatever its argument, be logged as "open"
		/// instead of "pause" or "resume".
		/// </summary>
		bool isFirst = true;

		void OnApplicationQuit()
		{
			// SetEvent does not save "close" events itself, so the Save calls that follow are what
			// persist it.
			SetEvent("close");
			Save();
			Prefs.Save();
		
		}

		void OnApplicationPause(bool paused)
		{

			if(isFirst)
			{
				SetEvent ("open");
			}
			else
			{
				// "pause" and "resume" are not saved by SetEvent. A pause is written just below,
				// while a resume stays in memory until the next save.
				SetEvent(paused ? "pause" : "resume");
			}

			isFirst = false;
            if (paused)
            {
                Save();
                Prefs.Save();
            }

		}

		public void RateBook(string bookId, float rate) {
			// Offline, the rating is dropped, not queued. Otherwise it is truncated to int, so 4.7
			// is sent as 4.
			if (Misc.InternetAvailable())
			{
				AccountManager.instance.RateBook(bookId, (int)rate, null);
			}
			else
			{
				//отсылать здесь нет смысла
			}
		}

        //перемещение отчетов в отдельный файл в пределах лимита на количество событий
        void PrepareToSync()
        {
			//очишаем префы со всеми распечатанными событиями
			tmpPrefs.DeleteAll();
            Hashtable clone = prefsToSync.GetData();
            int counter = 0;

            foreach (DictionaryEntry d in clone)
            {
                // The counter is checked before each copy, so up to 901 events make a batch: the
                // loop stops only once counter reaches 901. Hashtable order is unspecified, so
                // which events are picked is arbitrary.
                if (counter > 900) break;
				tmpPrefs.Set(d.Key as string, d.Value);
			   
                counter++;
            }
        }

        public Hashtable GetSyncEvents()
        {
            // Rebuilds the batch first, so each call returns a fresh snapshot of up to 901 queued
            // events. Handing that same table to RemoveSyncedEvents deletes exactly those events
            // from the queue.
            PrepareToSync();
			return tmpPrefs.GetData();
		}

        public void RemoveSyncedEvents(Hashtable syncedData)
        {
            foreach (DictionaryEntry d in syncedData)
            {
                // Deletes by key only, so events queued after the batch was taken keep their own
                // GUID keys and wait for the next sync.
                prefsToSync.DeleteKey(d.Key as string);
            }

            Save();
        }

        // отправляет событие
        public void SendEvent(string eventName, Hashtable eventParams = null)
        {
            SetEvent(eventName, null, null, null, eventParams);
        }

        // Отправлет информацию об определенном событии
        public void SetEvent(string eventName, string bookKey = null, string collectionKey = null, string purchasableKey = null, Hashtable additionalData = null)
        {

            NDebug.Log(eventName + ": " + (additionalData != null ? JSON.JsonEncode(additionalData) : String.Empty));
            // Each record carries the event name, the device's UTC time in Unix seconds and the
            // current UserID. Book, collection, purchasable and params entries are added only when
            // given.
            Hashtable ht = new Hashtable();
            ht.Add("event", eventName);
            ht.Add("timestamp", UnixTimeNow());
            ht.Add("userID", UserID);
            if (!String.IsNullOrEmpty(bookKey)) ht.Add("book", bookKey);
            if (!String.IsNullOrEmpty(collectionKey)) ht.Add("collection", collectionKey);
            if (!String.IsNullOrEmpty(purchasableKey)) ht.Add("purchasable", purchasableKey);
            if (additionalData != null) ht.Add("params", additionalData);

            // A new GUID per event stops repeated events with the same name from overwriting each
            // other.
            prefsToSync.Set(Guid.NewGuid().ToString(), ht);
            // Lifecycle events return before Save, leaving the write to the caller's own Save;
            // every other event is persisted at once.
            string[] unsafeEvents = new string[] { "pause", "resume", "close" };
            for (int i = 0; i < unsafeEvents.Length; i++)
            {
                if (unsafeEvents[i] == eventName) return;
            }
            Save();
        }

        // Возвращает уникальный код устройства
        public string GetDeviceID()
        {
            string deviceId = SystemInfo.deviceUniqueIdentifier;
            // On Android, the Settings.Secure "android_id" value is read through JNI in place of
            // Unity's identifier. The using declarations release each Java reference when the
            // method returns.
            if (Application.platform == RuntimePlatform.Android)
            {
                using AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                using AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
                using AndroidJavaObject contentResolver = currentActivity.Call<AndroidJavaObject>("getContentResolver");

                using AndroidJavaClass secure = new AndroidJavaClass("android.provider.Settings$Secure");
                deviceId = secure.CallStatic<string>("getString", contentResolver, "android_id");
            }

            return deviceId;
        }

        // Возвращает версию Android-а
        public string GetOperationSystemInfo()
        {
            string osInfo = SystemInfo.operatingSystem;
            // Cuts the string one character before the first slash: "Android OS 10 / API-29" has
            // its slash at index 14, giving index 13 and the result "Android OS 10". With no slash
            // the index is -2 and the full string is returned.
            int index = osInfo.IndexOf("/") - 1;
            if (index > 0)
            {
                osInfo = osInfo.Substring(0, index);
            }
            return osInfo;
        }

        // Система хочет юникс время UTC
        public int UnixTimeNow()
        {
            return UnixTime(DateTime.UtcNow);
        }

        // Возвращает Иникс время указанной ДАТЫ
        public int UnixTime(DateTime date)
        {
            // Fractional seconds are dropped by the int cast.
            return (int)(date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        // Возвращает DateTime по указанному Иникс времени
        public DateTime UnixDateTime(int seconds)
        {
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dateTime = dateTime.AddSeconds(seconds);
            return dateTime;
        }

        // Строковое представление указанного Иникс времння
        public string DateString(int seconds)
        {
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dateTime = dateTime.AddSeconds(seconds);
            // Builds a Russian date with genitive month names; for example, 86400 gives "2 Января
            // 1970 года".
            string dateTimeString = dateTime.Day.ToString() + ' ';
            switch (dateTime.Month)
            {
                case 1: dateTimeString += "Января "; break;
                case 2: dateTimeString += "Февраля "; break;
                case 3: dateTimeString += "Марта "; break;
                case 4: dateTimeString += "Апреля "; break;
                case 5: dateTimeString += "Мая "; break;
                case 6: dateTimeString += "Июня "; break;
                case 7: dateTimeString += "Июля "; break;
                case 8: dateTimeString += "Августа "; break;
                case 9: dateTimeString += "Сентября "; break;
                case 10: dateTimeString += "Октября "; break;
                case 11: dateTimeString += "Ноября "; break;
                case 12: dateTimeString += "Декабря "; break;
                default: break;
            }
            dateTimeString += dateTime.Year + " года";
            return dateTimeString;
        }

        public int ServerSyncTime
        {
            get { return prefs.Get<int>("server_time", 0); }
            set
            {
                prefs.Set("server_time", value);
                // Stores the device clock at the moment of sync, so CurrentServerTime can add the
                // device time elapsed since then.
                prefs.Set("device_sync_time", UnixTimeNow());
                Save();
            }
        }

        public int CurrentServerTime
        {
            // Server time plus the device seconds elapsed since the last sync. If server time 1000
            // was stored when the device read 900 and the device now reads 960, the result is
            // 1060. Before any sync both stored values are 0, so this is plain device time.
            get { return UnixTimeNow() - prefs.Get<int>("device_sync_time", 0) + ServerSyncTime; }
        }

        public int AppVersion
        {
            get { return 1; }
        }


        public bool NeedToUpdateApp
        {
            get { return prefs.Get<bool>("need_to_update_app", false); }
            set { prefs.Set("need_to_update_app", value); Save(); }
        }

        //обновил ли пользователь M4
		public bool UserM4Updated
        {
			get { return prefs.Get<bool>("user_m4_updated", false); }
			set { prefs.Set("user_m4_updated", value); Save(); }
        }

		//можно ли показать попап о том, что пользователь получил награду за обновленние M4
		public bool UserM4UpdatedAwardShowed
		{
			get { return prefs.Get<bool>("user_m4_updated_award_showed", false); 
			}
			set { prefs.Set("user_m4_updated_award_showed", value); Save(); }
		}

		public bool BuyAllUsed 
		{
			get { return prefs.Get<bool>("buy_all_used", false); 
			}
			set { prefs.Set("buy_all_used", value); Save(); }
		}

		//можно ли показывать попап о том что пользователь не залогинен
		public bool CanShowAlertLogin
		{
			get
			{
				// Only the local day of the year is compared, and the default -1 never matches it.
				// A count below 3 caps the total number of shows, and the date check allows at
				// most one show per day.
				return DateTime.Now.DayOfYear != AlertLoginShowDate 
					&& AlertLoginShowCount < 3
					&& !isSignedIn
					&& isStartFromBook;
			}
		}

		//использовали ли попап о том что нужно залогиниться в этот день
		public void UseLoginAlert()
		{
			// Called after the popup is shown. It bumps the count and stamps today's day of year,
			// and each setter saves at once.
			AlertLoginShowCount++;
			AlertLoginShowDate = DateTime.Now.DayOfYear;
		}

		//сколько раз уже показывали попап о том, что нужно залогиниться
		public int AlertLoginShowCount
		{
			get
			{
				return prefs.Get<int> ("alert_login_show_count", 0);
			}
			set 
			{
				prefs.Set ("alert_login_show_count", value); Save ();
			}
		}

		//дата последнего показа попапа о том, что нужно залогиниться
		public int AlertLoginShowDate
		{
			get
			{
				return prefs.Get<int> ("alert_login_show_date", -1);
			}
			set 
			{
				prefs.Set ("alert_login_show_date", value); Save ();
			}
		}
    }


}
