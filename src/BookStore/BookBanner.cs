/*
 * Handles clicks and resume checks for an ad banner in the book list. Logged-in or static banners
 * open directly; others open only after the parent gate passes, which also rechecks bonuses.
 */
using UnityEngine;

namespace BookStore
{
	public class BookBanner : MonoBehaviour
	{
		public AD.ADBanner adBanner;

		public void BannerClick()
		{
			if (adBanner.IsLogin || adBanner.IsStatic) {
				adBanner.OnClick ();
			} else {
				M5A.WindowsController.ShowParenGate (res => {
					if (res) {
						adBanner.OnClick ();
						BookStore.instance.bonusRewardController.CheckBonuses (true);
					}
				});
			}
		}

		void OnApplicationPause(bool pauseStatus)
		{
			// false means the app has resumed.
			if (!pauseStatus) {
				CheckBanner ();
			}
		}

		void CheckBanner()
		{
			if (AD.ADManager.instance.HasNextConfig ("book")) {
				adBanner.LoadBanner ();
			} else {
				// With no further "book" config, the banner is replaced by an empty slot and
				// removes itself.
				BookStore.instance.booksM4View.CreateEmpty ();
				Destroy (gameObject);
			}
		}
	}
}
