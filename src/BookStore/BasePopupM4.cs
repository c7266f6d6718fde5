using UnityEngine;

namespace BookStore
{
	/// <summary>
	/// Base of the previous generation's popups; windowIsActive is true while one is open.
	/// </summary>
	public class BasePopupM4 : MonoBehaviour
	{
		public static bool windowIsActive;
	}
}
