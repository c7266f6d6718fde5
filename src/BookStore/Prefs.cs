using System.Collections;
using System.IO;
using UnityEngine;

namespace BookStore
{
	/// <summary>
	/// Key/value files under Application.persistentDataPath, holding strings, numbers, bools,
	/// Hashtables and ArrayLists in the BOR format. The static members use one more such file,
	/// "prefs".
	/// </summary>
	public static class Prefs
	{
		static Data shared;

		public class Data
		{
			internal readonly string path;
			readonly Hashtable data;
			public bool dirty;

			internal Data(string path, Hashtable data)
			{
				this.path = path;
				this.data = data;
			}

			public T Get<T>(string key, T defaultValue)
			{
				return data.Get(key, defaultValue);
			}

			public void Set(string key, object value)
			{
				data[key] = value;
				dirty = true;
			}

			public bool HasKey(string key)
			{
				return data.ContainsKey(key);
			}

			public void DeleteKey(string key)
			{
				data.Remove(key);
				dirty = true;
			}

			public void DeleteAll()
			{
				data.Clear();
				dirty = true;
			}

			/// <summary>
			/// A copy, so the caller may change it while this data changes too.
			/// </summary>
			public Hashtable GetData()
			{
				return new Hashtable(data);
			}

			/// <summary>
			/// A temporary Data has no file and only clears its dirty flag.
			/// </summary>
			public void Save()
			{
				if (path != null)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					File.WriteAllBytes(path, BOR.Encode(data));
					NDebug.Log("Prefs saved", path);
				}
				dirty = false;
			}
		}

		public static Data Load(string name)
		{
			return Load(name, false);
		}

		/// <summary>
		/// A temporary Data lives in memory only: it is neither read from nor written to a file.
		/// </summary>
		public static Data Load(string name, bool temporary)
		{
			string path = temporary ? null : FilePath(name);
			Hashtable data = path != null && File.Exists(path) ? BOR.Decode(File.ReadAllBytes(path)) as Hashtable : null;
			return new Data(path, data ?? new Hashtable());
		}

		static string FilePath(string name)
		{
			return Path.Combine(Application.persistentDataPath, name);
		}

		/// <summary>
		/// Loaded on first use, and again when the data folder has changed.
		/// </summary>
		static Data Shared
		{
			get
			{
				if (shared == null || shared.path != FilePath("prefs"))
					shared = Load("prefs");
				return shared;
			}
		}

		public static T Get<T>(string key, T defaultValue)
		{
			return Shared.Get(key, defaultValue);
		}

		public static void Set(string key, object value)
		{
			Shared.Set(key, value);
		}

		public static bool HasKey(string key)
		{
			return Shared.HasKey(key);
		}

		public static void Save()
		{
			if (Shared.dirty)
				Shared.Save();
		}
	}
}
