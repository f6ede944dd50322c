using System.Configuration;

namespace BlazerUpdater
{
	/// <summary>
	/// The start: runs one update check and ends. The server addresses come from App.config.
	/// </summary>
	public static class Program
	{
		public static string InstallerDownloadDetailsURI { get; set; } = ConfigurationManager.AppSettings["InstallerDownloadDetailsURI"];

		public static void Main()
		{
			Log.ToFile("BlazerUpdater started");
			bool updated = UpdateUtils.CheckAndApplyUpdates().GetAwaiter().GetResult();
			Log.ToFile($"BlazerUpdater finished, updated: {updated}");
		}
	}
}
