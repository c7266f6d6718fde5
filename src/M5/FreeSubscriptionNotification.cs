namespace M5
{
	/// <summary>
	/// Called after each device registration. Nothing in this part of the app says what it checks,
	/// so it does nothing here.
	/// </summary>
	public static class FreeSubscriptionNotification
	{
		public static void CheckNotificationStatus()
		{
		}
	}
}
