using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BookStore.Structure;
using UnityEngine;

namespace BookStore
{
	/// <summary>
	/// Downloads queued books one at a time: the link comes from the server, the file is saved
	/// under persistentDataPath/books, then OnBookDownloaded is raised.
	/// </summary>
	public class BooksDownloadManager : MonoBehaviour
	{
		public static BooksDownloadManager instance;
		public event Action<Book> OnBookDownloaded;
		public readonly List<Book> queue = new List<Book>();
		bool downloading;

		void Awake()
		{
			instance = this;
		}

		public void AddToQueue(Book book)
		{
			if (!queue.Contains(book))
				queue.Add(book);
		}

		/// <summary>
		/// The book being downloaded is no longer in the queue and goes on.
		/// </summary>
		public void RemoveFromQueuePaidBooks()
		{
			queue.RemoveAll(book => !book.IsFree);
		}

		void Update()
		{
			if (downloading || queue.Count == 0)
				return;
			Book book = queue[0];
			queue.RemoveAt(0);
			downloading = true;
			AccountManager.instance.GetBookLink(book.id, (link, success) =>
			{
				if (success)
				{
					StartCoroutine(Download(book, link));
				}
				else
				{
					NDebug.Log("Book " + book.id + " link error: " + link);
					downloading = false;
				}
			});
		}

		/// <summary>
		/// The link is the JSON text of the server's result: {"url": ...}.
		/// </summary>
		IEnumerator Download(Book book, string link)
		{
			string url = JsonDocument.Parse(link).RootElement.GetProperty("url").GetString();
			WWW www = new WWW(url);
			while (!www.isDone)
				yield return null;

			if (www.error == null)
			{
				string folder = Path.Combine(Application.persistentDataPath, "books");
				Directory.CreateDirectory(folder);
				File.WriteAllBytes(Path.Combine(folder, book.id), www.bytes);
				NDebug.Log("Book downloaded", book.id);
				if (OnBookDownloaded != null)
					OnBookDownloaded(book);
			}
			else
			{
				NDebug.Log("Book " + book.id + " download error: " + www.error);
			}
			www.Dispose();
			downloading = false;
		}
	}
}
