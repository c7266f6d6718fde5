/*
 * Tells whether Unity reports any network reachability; every state but NotReachable counts as
 * available.
 */
using UnityEngine;

namespace BookStore.M5A
{
	public static class Misc
	{
		public static bool InternetAvailable()
		{
			return Application.internetReachability != NetworkReachability.NotReachable;
		}
	}
}
