namespace BookStore.M5A
{
	/// <summary>
	/// Tells the user how many coins were awarded.
	/// </summary>
	public class CoinsAwardWindow : WindowBase
	{
		public void Show(int coins)
		{
			Show();
			text.text = "+" + coins;
			NDebug.Log("Coins awarded", coins);
		}
	}
}
