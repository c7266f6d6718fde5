using System;
using System.Collections;

namespace BookStore.Structure
{
	/// <summary>
	/// A book as the server's book tables carry it; one without a purchasable in-app is free.
	/// </summary>
	public class Book
	{
		public string id;
		public string purchasable;

		public Book(Hashtable ht)
		{
			id = Convert.ToString(ht["id"]);
			purchasable = ht.Get("purchasable", string.Empty);
		}

		public bool IsFree
		{
			get { return string.IsNullOrEmpty(purchasable); }
		}
	}
}
