namespace BookStore
{
	/// <summary>
	/// Created by UserPreferences; nothing in this part of the app uses a member of it yet.
	/// </summary>
	public class MetricEvents
	{
	}
}
