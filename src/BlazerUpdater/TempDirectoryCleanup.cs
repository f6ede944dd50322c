using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BlazerUpdater
{
	/// <summary>
	/// Deletes registered temp directories when the process exits, if they are still there.
	/// </summary>
	public static class TempDirectoryCleanup
	{
		private static readonly HashSet<string> directories = [];

		static TempDirectoryCleanup()
		{
			AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
			{
				lock (directories)
				{
					foreach (string directory in directories.ToArray())
					{
						CleanupDirectory(directory, true);
					}
				}
			};
		}

		public static void RegisterTempDirectory(string directory)
		{
			lock (directories)
			{
				directories.Add(directory);
			}
		}

		/// <summary>
		/// Deletes the directory now and forgets it. Never throws, since it is called inside a
		/// catch block.
		/// </summary>
		public static void CleanupDirectory(string directory, bool recursive)
		{
			try
			{
				lock (directories)
				{
					directories.Remove(directory);
				}
				if (Directory.Exists(directory))
				{
					Directory.Delete(directory, recursive);
				}
			}
			catch (Exception ex)
			{
				Log.ToFile($"Error deleting directory {directory}: {ex.Message}");
			}
		}
	}
}
