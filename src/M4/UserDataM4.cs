using System.Collections;
using System.Collections.Generic;
using BookStore;

namespace M4
{
	/// <summary>
	/// What the previous app generation saved: its coins, the coins spent and the ids of its books,
	/// read from the "user-data-m4" prefs file (empty when absent).
	/// </summary>
	public static class UserDataM4
	{
		public static int UserCoins;
		public static int SpentCoins;
		public static List<string> listBooksWithNewID = new List<string>();

		public static void LoadCoinsBooks()
		{
			Prefs.Data data = Prefs.Load("user-data-m4");
			UserCoins = data.Get("coins", 0);
			SpentCoins = data.Get("spent_coins", 0);
			listBooksWithNewID = new List<string>();
			foreach (object bookId in data.Get("books", new ArrayList()))
				listBooksWithNewID.Add(bookId.ToString());
		}
	}
}
