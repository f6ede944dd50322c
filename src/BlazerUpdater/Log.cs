using System;
using System.IO;

namespace BlazerUpdater
{
	/// <summary>
	/// The updater's log: one timestamped line per message in BlazerUpdater.log in the temp folder.
	/// </summary>
	public static class Log
	{
		private static readonly string FilePath = Path.Combine(Path.GetTempPath(), "BlazerUpdater.log");
		private static readonly object fileLock = new();

		/// <summary>
		/// Never throws, since it is called inside catch blocks.
		/// </summary>
		public static void ToFile(string message)
		{
			try
			{
				lock (fileLock)
				{
					File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
				}
			}
			catch
			{
			}
		}
	}
}
