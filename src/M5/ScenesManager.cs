using System.Collections;
using BookStore;
using BookStore.M5A;
using BookStore.Structure;
using BookStore.UI;
using UnityEngine;
using UnityEngine.UI;

namespace M5
{
	/// <summary>
	/// The start: builds the store's scene on its object and starts the account client. Url and
	/// storeName are set by the host before the first frame.
	/// </summary>
	public class ScenesManager : MonoBehaviour
	{
		public static ScenesManager instance;
		public Data data;
		public string Url;
		public string storeName = "bookstore";

		/// <summary>
		/// The components are added to the inactive object and wake together when it is activated,
		/// after their references are set, as the objects of a loaded scene do.
		/// </summary>
		void Awake()
		{
			instance = this;
			gameObject.SetActive(false);
			UserPreferences userPreferences = gameObject.AddComponent<UserPreferences>();
			gameObject.AddComponent<Preferences>();
			gameObject.AddComponent<AccountManager>().userPreferences = userPreferences;
			gameObject.AddComponent<BooksDownloadManager>();
			gameObject.AddComponent<WindowsController>();
			BookStore.BookStore bookStore = gameObject.AddComponent<BookStore.BookStore>();
			bookStore.bonusRewardController = gameObject.AddComponent<BonusRewardController>();
			bookStore.booksM4View = gameObject.AddComponent<BooksM4View>();
			bookStore.booksM4View.coinsText = gameObject.AddComponent<Text>();
			gameObject.SetActive(true);

			data = new Data();
			bookStore.data = data;
		}

		void Start()
		{
			AccountManager.instance.Initialize();
		}

		public bool IsRated()
		{
			return Preferences.instance.RateUs;
		}

		public IEnumerator ShowNeedToUpdateAlert()
		{
			while (WindowBase.windowIsActive)
				yield return null;
			WindowsController.instance.updateAlert.Show();
		}
	}
}
