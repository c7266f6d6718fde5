using System.Collections;

namespace BookStore
{
	/// <summary>
	/// One entry of the server's version list: {platform, version}.
	/// </summary>
	public class AppVersion
	{
		public string platform;
		string version;

		public AppVersion(Hashtable ht)
		{
			platform = ht.Get("platform", string.Empty);
			version = ht.Get("version", string.Empty);
		}

		/// <summary>
		/// Dots are stripped, as AppVersions does for the running version: "1.2.3" gives 123.
		/// </summary>
		public int GetIntVersion()
		{
			return int.Parse(version.Replace(".", string.Empty));
		}
	}
}
