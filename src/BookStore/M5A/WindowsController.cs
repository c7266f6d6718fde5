/*
 * Builds the store's six windows in Awake, each an inactive child object carrying its window
 * component and a Text, and offers static Show helpers that reach them through the instance set
 * there, so those helpers need this Awake to have run first.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BookStore.M5A
{
	/// <summary>
	/// Holds the store's windows, each a hidden child object with a text, and shows them.
	/// </summary>
	public class WindowsController : MonoBehaviour
	{
		public static WindowsController instance;
		public WindowBase ratePopup;
		public WindowBase updateAlert;
		public WindowBase booksAward;
		public ParentGateWindow parentGate;
		public CoinsAwardWindow coinsAwardFirst;
		public CoinsAwardWindow coinsAward;

		void Awake()
		{
			instance = this;
			ratePopup = CreateWindow<WindowBase>("RatePopup");
			updateAlert = CreateWindow<WindowBase>("UpdateAlert");
			booksAward = CreateWindow<WindowBase>("BooksAward");
			parentGate = CreateWindow<ParentGateWindow>("ParentGate");
			coinsAwardFirst = CreateWindow<CoinsAwardWindow>("CoinsAwardFirst");
			coinsAward = CreateWindow<CoinsAwardWindow>("CoinsAward");
		}

		T CreateWindow<T>(string windowName) where T : WindowBase, new()
		{
			GameObject window = new GameObject(windowName);
			window.transform.SetParent(transform);
			// The object is deactivated before its components are added, so each window starts
			// hidden and is not counted as shown until its Show is called.
			window.SetActive(false);
			T windowBase = window.AddComponent<T>();
			windowBase.text = window.AddComponent<Text>();
			return windowBase;
		}

		public static void ShowParenGate(Action<bool> onComplete)
		{
			instance.parentGate.Show(onComplete);
		}

		public static void ShowBooksAward()
		{
			instance.booksAward.Show();
		}

		public static void ShowCoinsAwardFirst(int coins)
		{
			instance.coinsAwardFirst.Show(coins);
		}

		public static void ShowCoinsAward(int coins)
		{
			instance.coinsAward.Show(coins);
		}
	}
}
