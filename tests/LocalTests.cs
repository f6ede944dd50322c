/*
 * Tests the parts of the updater that need no update server: reading pv and opv from
 * HKCU\Software\Blazer, finding the installed version from folder names, locating the user data
 * directory, comparing versions and spotting a running process by its path. Through RegistryTest,
 * each test starts and ends with those keys removed and UserData's cached directory cleared.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace BlazerUpdater.Tests
{
	/// <summary>
	/// The jobs that run with the build alone: installed version, user data directory, version
	/// comparison and the running check.
	/// </summary>
	public class LocalTests : RegistryTest
	{
		[Fact]
		public void Pv_and_opv_are_read_from_their_own_values()
		{
			// The base constructor has just deleted the key, so the read fails until
			// UpdateBlazerVersionInRegistry writes pv.
			Assert.False(UpdateUtils.GetCurrentVersionFromRegistry(out _));
			Assert.True(UpdateUtils.UpdateBlazerVersionInRegistry("1.2.3.4"));
			SetValue(@"Software\Blazer", "opv", "1.2.0.0");

			Assert.True(UpdateUtils.GetCurrentVersionFromRegistry(out string pv));
			Assert.Equal("1.2.3.4", pv);
			Assert.True(UpdateUtils.GetOpenedVersionFromRegistry(out string opv));
			Assert.Equal("1.2.0.0", opv);
		}

		[Fact]
		public void Without_pv_the_highest_version_folder_wins()
		{
			string basePath = UserData.CreateUniqueTempDirectory("blazer_test");
			try
			{
				foreach (string name in new[] { "9.0.0.0", "10.0.0.0", "10.1.0", "11.0.0.0-beta", "setup" })
				{
					Directory.CreateDirectory(Path.Combine(basePath, "Application", name));
				}
				Assert.True(UpdateUtils.GetCurrentVersionFromDirectory(basePath, out string version));
				Assert.Equal("10.0.0.0", version);
			}
			finally
			{
				Directory.Delete(basePath, true);
			}
		}

		[Fact]
		public void Policy_path_is_expanded_and_trimmed()
		{
			Environment.SetEnvironmentVariable("BLAZER_TEST_ROOT", "/tmp/blazer root");
			// The variable is expanded, the space in its value is kept and the trailing slashes
			// are dropped.
			SetValue(PolicyKey, "UserDataDir", "%BLAZER_TEST_ROOT%/profile//");

			Assert.True(UserData.GetUserDataDirectory(out string userDataDir));
			Assert.Equal("/tmp/blazer root/profile", userDataDir);
		}

		[Fact]
		public void Empty_policy_gives_one_new_temp_directory_for_the_run()
		{
			SetValue(PolicyKey, "UserDataDir", "");

			Assert.True(UserData.GetUserDataDirectory(out string userDataDir));
			Assert.True(Directory.Exists(userDataDir));
			Assert.StartsWith(Path.Combine(Path.GetTempPath(), "Blazer_"), userDataDir);
			Assert.True(UserData.GetUserDataDirectory(out string again));
			// The folder is deleted before the equality check, so a failure there still leaves
			// nothing behind. The second call returned the cached path, not a new folder.
			Directory.Delete(userDataDir);
			Assert.Equal(userDataDir, again);
		}

		[Fact]
		public void Without_policy_the_folder_before_Application_in_UninstallString_is_used()
		{
			SetValue(@"Software\Blazer", "UninstallString", "/opt/blazer/Application/2.0.0.0/Installer/setup.exe --uninstall");

			Assert.True(UserData.GetUserDataDirectory(out string userDataDir));
			// The expected path keeps everything up to Application, trailing slash included.
			Assert.Equal("/opt/blazer/", userDataDir);
		}

		[Theory]
		[InlineData("1.10.0.0", "1.9.0.0", true)]
		[InlineData("1.0.0.0", "2.0.0.0", false)]
		[InlineData("2.0.0.0", "2.0.0.0", false)]
		[InlineData("1.0.0.0", "", true)]
		[InlineData("2.0-beta", "1.0", true)]
		[InlineData("2.0-beta", "2.0-beta", false)]
		public void IsNewerVersion_compares_parsed_versions(string newVersion, string currentVersion, bool newer)
		{
			Assert.Equal(newer, UpdateUtils.IsNewerVersion(newVersion, currentVersion));
		}

		[Fact]
		public void IsBlazerRunning_matches_the_full_path()
		{
			string folder = UserData.CreateUniqueTempDirectory("blazer_test");
			string executable = Path.Combine(folder, "blazer");
			// A copy of sleep named blazer gives a live process with a known full path, and the
			// same name in another folder must not match it.
			File.Copy("/bin/sleep", executable);
			using (Process process = Process.Start(new ProcessStartInfo(executable, "30") { UseShellExecute = false })!)
			{
				try
				{
					Assert.True(UpdateUtils.IsBlazerRunning(executable));
					Assert.False(UpdateUtils.IsBlazerRunning(Path.Combine(folder, "other", "blazer")));
				}
				finally
				{
					process.Kill();
					process.WaitForExit();
					Directory.Delete(folder, true);
				}
			}
		}
	}
}
