using System;
using System.Collections;
using System.Collections.Generic;

namespace BookStore
{
	/// <summary>
	/// Typed reads and chained writes on the Hashtables that the server and the prefs files hold.
	/// </summary>
	public static class HashtableExtensions
	{
		/// <summary>
		/// Numbers convert between int, long, float and double; a missing or unconvertible value
		/// gives the default.
		/// </summary>
		public static T Get<T>(this Hashtable ht, string key, T defaultValue)
		{
			if (ht == null || key == null || !ht.ContainsKey(key))
				return defaultValue;
			object value = ht[key];
			if (value is T)
				return (T)value;
			if (IsNumber(value) && IsNumberType(typeof(T)))
				return (T)Convert.ChangeType(value, typeof(T));
			return defaultValue;
		}

		public static T Get<T>(this Hashtable ht, string key)
		{
			return ht.Get(key, default(T));
		}

		public static int GetInt(this Hashtable ht, string key, int defaultValue = 0)
		{
			return ht.Get(key, defaultValue);
		}

		public static Hashtable AddValue(this Hashtable ht, string key, object value)
		{
			ht[key] = value;
			return ht;
		}

		/// <summary>
		/// Takes keys and values in turns: AddValues("a", 1, "b", 2).
		/// </summary>
		public static Hashtable AddValues(this Hashtable ht, params object[] keysAndValues)
		{
			for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
				ht[keysAndValues[i]] = keysAndValues[i + 1];
			return ht;
		}

		public static Dictionary<string, object> ToDictionary(this Hashtable ht)
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			foreach (DictionaryEntry entry in ht)
				dictionary[entry.Key.ToString()] = entry.Value;
			return dictionary;
		}

		static bool IsNumber(object value)
		{
			return value is int || value is long || value is float || value is double;
		}

		static bool IsNumberType(Type type)
		{
			return type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double);
		}
	}
}
