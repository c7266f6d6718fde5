using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace BookStore.Structure
{
	/// <summary>
	/// The store's data: the in-app entries (coin packs and book prices) from Resources/inapps.csv,
	/// the books the server has sent (kept in the prefs file "store-books", since later catalogue calls
	/// fetch only the changes), the purchase checks of this session, and the bonus and coin managers
	/// that work on them.
	/// </summary>
	public class Data
	{
		public class InApp
		{
			public int coins;
		}

		public Dictionary<string, InApp> inApps = new Dictionary<string, InApp>();
		public Dictionary<string, Book> Books = new Dictionary<string, Book>();
		public BonusManager bonusManager;
		public CoinsManager coinsManager;
		readonly Dictionary<string, bool> purchased = new Dictionary<string, bool>();
		readonly Prefs.Data booksPrefs = Prefs.Load("store-books");

		/// <summary>
		/// Needs AccountManager.instance, because both managers send their first requests here.
		/// </summary>
		public Data()
		{
			string[] lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Resources", "inapps.csv"));
			for (int i = 1; i < lines.Length; i++)
			{
				string[] fields = lines[i].Split(',');
				if (fields.Length == 2)
					inApps[fields[0]] = new InApp { coins = int.Parse(fields[1]) };
			}
			foreach (DictionaryEntry entry in booksPrefs.GetData())
				Books[(string)entry.Key] = new Book((Hashtable)entry.Value);
			bonusManager = new BonusManager(this);
			coinsManager = new CoinsManager(this);
		}

		public bool GetIsChecked(string inappKey)
		{
			return purchased.ContainsKey(inappKey);
		}

		public bool GetIsPurchased(string inappKey)
		{
			return purchased.TryGetValue(inappKey, out bool isPurchased) && isPurchased;
		}

		public void SetIsPurchased(string inappKey, bool isPurchased)
		{
			purchased[inappKey] = isPurchased;
		}

		/// <summary>
		/// A book already known by its id is replaced by the new data.
		/// </summary>
		public void UpdateBooksData(ArrayList books)
		{
			if (books == null)
				return;
			foreach (Hashtable ht in books)
			{
				Book book = new Book(ht);
				Books[book.id] = book;
				booksPrefs.Set(book.id, ht);
			}
			booksPrefs.Save();
		}
	}
}
