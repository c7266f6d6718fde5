/*
 * Keeps the list of app versions the server reports, caches it in user preferences, and decides
 * whether the running build is at or above the lowest version listed for its platform.
 * LoadVersions first fills the list from the cache, then requests "user/get_versions". A reply
 * with a result array replaces both the cache and the list, marks the versions as loaded, and runs
 * VersionMetrics, which sends analytics events keyed to the current build.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BookStore {
	public class AppVersions {
		bool versionsLoaded = false;
		/// <summary>
		/// Only list entries whose platform equals this value count in GetMinVersion.
		/// </summary>
		string current_platform = "android"; 
		public List<AppVersion> list = new List<AppVersion>();

		/// <summary>
		/// Starts true, so the answer is positive until a list has been filled.
		/// </summary>
		bool versionThisOrGreater = true;

		/// <summary>
		/// Build version with the dots removed, read as one number: "1.2.3" becomes 123. int.Parse
		/// throws if the remaining text is not all digits.
		/// </summary>
		static int app_version {
			get {
				return int.Parse(Application.version.Replace(".",string.Empty));
			}
		}

		public bool VersionsLoaded {
			get {
				return versionsLoaded;
			}
		}
		public static int CurrentAppVersion {
			get {
				return app_version;
			}
		}

		public bool VersionThisOrGreater {
			get {
				return versionThisOrGreater;
			}
		}

		/// <summary>
		/// Stored per build: the key embeds app_version, so each new build starts again at false.
		/// The setter saves preferences at once.
		/// </summary>
		public static bool VersionRegistred {
			get {
				return UserPreferences.instance.prefs.Get<bool> ("VersionRegistred"+app_version.ToString(), false);
			}
			set {
				UserPreferences.instance.prefs.Set ("VersionRegistred" + app_version.ToString(), value);
				UserPreferences.instance.prefs.dirty = true;
				UserPreferences.instance.Save ();
			}
		}

		public void LoadVersions()
		{
			// Cached entries fill the list before the request, so GetMinVersion has data even if
			// the server never answers. versionsLoaded stays false until a server reply arrives.
			LoadSavedVersions ();
			AccountManager.instance.SendDataRequestToServer(new string[] { "user/get_versions" }, null, true, (objectData) =>
				{
					Hashtable ht = objectData as Hashtable;
					ArrayList arrayList = ht["result"] as ArrayList;
					// A reply without a result array leaves the cached list in place and skips the
					// metrics.
					if (arrayList == null)
					{
						return;
					}

					SaveVersions(arrayList);
					FillVersions(arrayList);

					versionsLoaded = true;
					VersionMetrics ();
				});
		}

		void FillVersions(ArrayList arrayList)
		{
			list.Clear ();
			foreach (Hashtable item in arrayList)
			{
				list.Add (new AppVersion (item));
			}

			// Recomputed on every fill, so the flag follows whichever list was loaded last, cached
			// or fresh.
			versionThisOrGreater = CheckVersionThisOrGreater ();
		}

		void SaveVersions(ArrayList arrayList)
		{
			UserPreferences.instance.prefs.Set("AppVersions", arrayList);
			UserPreferences.instance.prefs.dirty = true;
			UserPreferences.instance.Save ();
		}

		void LoadSavedVersions()
		{
			// With nothing cached, the list and the flag are left untouched.
			if (!UserPreferences.instance.prefs.HasKey ("AppVersions")) {
				return;
			}

			ArrayList arrayList = UserPreferences.instance.prefs.Get ("AppVersions", new ArrayList ());
			FillVersions (arrayList);
		}

		public bool CheckVersionThisOrGreater()
		{
			int min_version = GetMinVersion ();
			// GetMinVersion never exceeds app_version, so this is true only when no entry for the
			// platform is below the running build. Example: build 123 with entries 120 and 125
			// gives 120, so false; an empty list gives 123, so true.
			return min_version >= app_version;
		}

		public int GetMinVersion (){
			// Starting at the running build caps the result, so versions above it never win.
			int ret = CurrentAppVersion;
			foreach (AppVersion item in list) {
				if (item.platform == current_platform) {
					int version = item.GetIntVersion ();
					if (version < ret) {
						ret = version;
					}
				}
			}
			return ret;
		}
			
		void VersionMetrics(){
			if (!global::BookStore.M5A.Misc.InternetAvailable())
			{
				return;
			}

			// The one-time "UserM4Updated" event is guarded by its own marker key, so it is sent
			// once per install.
			if (UserPreferences.instance.UserM4Updated && !UserPreferences.instance.prefs.HasKey("UserM4UpdatedEvent"))
			{
				UserPreferences.instance.SetEvent("UserM4Updated");
				UserPreferences.instance.prefs.Set("UserM4UpdatedEvent", true);
				UserPreferences.instance.prefs.dirty = true;
				UserPreferences.instance.prefs.Save ();
				Debug.Log("UserM4UpdatedEvent");
			}

			if (!AccountManager.instance.appVersions.VersionsLoaded)
			{
				return;
			}

			// One key per build, so every new build reports its first state again. Nothing is sent
			// while userKey is empty.
			string key = string.Format ("user_isNewSet_{0}", CurrentAppVersion);
			bool versionThisOrGreater = AccountManager.instance.appVersions.CheckVersionThisOrGreater ();
			if (!UserPreferences.instance.prefs.HasKey (key) && !string.IsNullOrEmpty(UserPreferences.instance.userKey)) {
				Hashtable data = new Hashtable ();
				data.AddValue ("CurrentAppVersion", CurrentAppVersion);
				data.AddValue ("MinVersion", AccountManager.instance.appVersions.GetMinVersion ());
				if (versionThisOrGreater) {
					UserPreferences.instance.SetEvent ("user_isNew",additionalData:data);
				} else {
					UserPreferences.instance.SetEvent ("user_notNew",additionalData:data);
				}
				UserPreferences.instance.prefs.Set (key, versionThisOrGreater);
				UserPreferences.instance.prefs.dirty = true;
				UserPreferences.instance.prefs.Save ();
				Debug.Log ("versionThisOrGreater1"+versionThisOrGreater);
			} else if (UserPreferences.instance.prefs.HasKey(key) && !string.IsNullOrEmpty(UserPreferences.instance.userKey))
			{
				// Later runs send a change event only when the stored flag differs from the fresh
				// check, then store the new value. The default true is never used here, because
				// this branch runs only when the key exists.
				if (UserPreferences.instance.prefs.Get<bool> (key, true) != versionThisOrGreater) {
					Hashtable data = new Hashtable ();
					data.AddValue ("CurrentAppVersion", CurrentAppVersion);
					data.AddValue ("MinVersion", AccountManager.instance.appVersions.GetMinVersion ());
					if (versionThisOrGreater) {
						UserPreferences.instance.SetEvent ("user_change_to_isNew",additionalData:data);
					} else {
						UserPreferences.instance.SetEvent ("user_change_to_notNew",additionalData:data);
					}
					UserPreferences.instance.prefs.Set (key, versionThisOrGreater);
					UserPreferences.instance.prefs.dirty = true;
					UserPreferences.instance.Save ();
					Debug.Log ("versionThisOrGreater2"+versionThisOrGreater+"  == "+UserPreferences.instance.prefs.Get<bool> (key, false));
				}
			}
		}
	}

}
