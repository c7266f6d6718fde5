/*
 * Keeps store-side settings: coins and a badge count in the "store-prefs" data set loaded in
 * Awake, audio volumes and storage and download flags in the global Prefs store, and a book type
 * held only in memory. Setters skip unchanged values and raise change events for coins, volumes,
 * book type and external storage. Both stores are flushed on disable, quit or pause, and each
 * downloaded book bumps the badge.
 */
using System;
using UnityEngine;
using I2.Loc;
using BookStore.Structure;

namespace BookStore
{
	public class Preferences : MonoBehaviour {

		[System.NonSerialized]
		public Prefs.Data prefs;
		public event System.Action<int> onCoinsChange;
		public event System.Action onAudioVolumeChange;
		public event System.Action onBookTypeSettingsChanged;
		public event System.Action<bool> onUseExternalStorageChange;
		int _bookType;

		public static Preferences instance;
		/// <summary>
		/// Other scripts reach this through instance, which is only set once Awake has run.
		/// </summary>
		void Awake() {
			prefs = Prefs.Load("store-prefs");
			instance = this;
		}

		public void Save() {

			if (prefs.dirty) {
				prefs.Save();
			}
		}

		public void Start()
		{
			BooksDownloadManager.instance.OnBookDownloaded += OnDownloadBook;
		}

		public  int Coins {
			get {
				return prefs.Get<int>("coins", 0);
			}
			set {
				// Negative amounts become 0; only a real change saves at once and notifies
				// listeners with the clamped value.
				value = Mathf.Max(value, 0);
				if (this.Coins != value) {
					this.prefs.Set("coins", value);
					this.Save();
					if (this.onCoinsChange != null) {
						this.onCoinsChange(value);
					}
				}
			}
		}

		/// <summary>
		/// Held only in memory, so it starts at 0 each run.
		/// </summary>
		public int BookType {
			get {
				return _bookType;
			}
			set {
				if (_bookType != value)
				{
					_bookType = value;
					if (this.onBookTypeSettingsChanged != null) {
						onBookTypeSettingsChanged();
					}
				}
			}
		}

		public int BadgeCount {
			get {
				return prefs.Get<int>("badge_count", 0);
			}
			set {
				// Unlike Coins, this waits for the Save on disable, quit or pause.
				if (this.BadgeCount != value)
				{
					prefs.Set("badge_count", value);
				}
			}
		}

		public float MusicVolume {
			get {
				return Prefs.Get<float>("music_volume", 1.0f);
			}
			set {
				if (this.MusicVolume != value) {
					// The stored volume is clamped to 0..1, so 1.5 is saved as 1.
					Prefs.Set("music_volume", Mathf.Clamp01(value));
					if (this.onAudioVolumeChange != null) {
						this.onAudioVolumeChange();
					}
				}
			}
		}

		public float SoundFXVolume {
			get {
				return Prefs.Get<float>("sfx_volume", 1.0f);
			}
			set {
				if (this.SoundFXVolume != value) {
					Prefs.Set("sfx_volume", Mathf.Clamp01(value));
					if (this.onAudioVolumeChange != null) {
						this.onAudioVolumeChange();
					}
				}
			}
		}

		public bool RateUs {
			get {
				return Prefs.Get<bool>("rate_us", false);
			}
			set {
				if (this.RateUs != value) {
					Prefs.Set("rate_us", value);
				}
			}
		}

		public bool UseExternalStorage {
			get {
				return Prefs.Get<bool>("use_external_storage", false);
			}
			set {
				if (this.UseExternalStorage != value) {
					Prefs.Set("use_external_storage", value);
					if (this.onUseExternalStorageChange != null) {
						this.onUseExternalStorageChange(value);
					}
				}
			}
		}

		public bool AndroidNativeDownload {
			get {
				return Prefs.Get<bool>("android_native_download", false);
			}
			set {
				if (this.AndroidNativeDownload != value) {
					Prefs.Set("android_native_download", value);
				}
			}
		}

		void OnDisable() {
			this.Save();
			Prefs.Save();
		}

		void OnApplicationQuit() {
			this.Save();
			Prefs.Save();
		}
			
		void OnApplicationPause(bool paused) {
			if (paused) {
				this.Save();
				Prefs.Save();
			}
		}

		void OnDownloadBook(Book book)
		{
			// Badges count up only while BookStore.instance is null, and stop at 99.
			if (BookStore.instance != null)
				return;

			if ( book != null && BadgeCount < 99)
				BadgeCount++;
		}
	}
}
