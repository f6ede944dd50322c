/*
 * Checks for a newer installer, downloads it, verifies it and runs it, and reads or records which
 * version is installed. CheckAndApplyUpdates drives the flow. It makes a temp directory and takes
 * the current version from the registry value pv, or else from the highest version folder under
 * the user data directory's Application folder. It asks CheckForUpdates, which calls
 * GetLatestVersionDetails and IsNewerVersion, for a newer release and passes that release to
 * DownloadUpdateExe. The installer runs only after its SHA-256 matches the release's, and pv is
 * rewritten only after the installer exits with code 0. Most methods catch and log their own
 * exceptions and report failure as null or false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BlazerUpdater.Models;
using Microsoft.Win32;
using System.Text.Json;

namespace BlazerUpdater
{
	public static class UpdateUtils
	{
		/// <summary>
		/// Returns the release only when the server reports a version number that IsNewerVersion
		/// judges newer than currentVersion. A failed fetch, a missing version number, an equal or
		/// older version, or any exception gives null.
		/// </summary>
		public static async Task<InstallerVersionModel?> CheckForUpdates(string currentVersion)
		{
			try
			{
				InstallerVersionModel? updateDetails = await GetLatestVersionDetails();
				if (updateDetails == null)
				{
					return null;
				}

				Log.ToFile($"Current version: {currentVersion}, Latest available: {updateDetails.versionNumber}");

				if (updateDetails.versionNumber != null && IsNewerVersion(updateDetails.versionNumber, currentVersion))
				{
					Log.ToFile($"Update available: {updateDetails.versionNumber} is newer than {currentVersion}");
					return updateDetails;
				}
				Log.ToFile($"No update needed: {updateDetails.versionNumber} is not newer than {currentVersion}");
				return null;
			}
			catch (Exception ex)
			{
				Log.ToFile($"Error checking for updates: {ex.Message}");
				return null;
			}
		}

		public static bool IsNewerVersion(string newVersion, string currentVersion)
		{
			if (string.IsNullOrEmpty(currentVersion))
			{
				Log.ToFile("No current version found, considering update as newer");
				return true;
			}

			try
			{
				// Version.Parse throws for fewer than two or more than four parts, or for
				// non-numeric parts such as 2.1-beta. The catch then treats any string different
				// from the current one as newer, whatever its order.
				System.Version latest = System.Version.Parse(newVersion);
				System.Version current = System.Version.Parse(currentVersion);
				Log.ToFile($"Comparing versions: {latest} vs {current}");
				return latest > current;
			}
			catch (Exception ex)
			{
				Log.ToFile($"Error parsing versions '{newVersion}' vs '{currentVersion}': {ex.Message}");
				return newVersion != currentVersion;
			}
		}

		/// <summary>
		/// Returns true only when the https download succeeds, its hash matches sha256 and the
		/// installer exits with code 0. Every other outcome gives false, including exceptions such
		/// as a malformed uri.
		/// </summary>
		public static async Task<bool> DownloadUpdateExe(InstallerVersionModel updateDetails, string updateDirectory)
		{
			Log.ToFile($"DownloadUpdateExe starting: {updateDetails.uri}");
			try
			{
				// Uses a fixed file name inside the per-run update directory; FileMode.Create
				// below overwrites any earlier copy.
				string downloadPath = Path.Combine(updateDirectory, "blazer_installer.exe");

				if (string.IsNullOrEmpty(updateDetails.uri))
				{
					Log.ToFile("URI is null or empty");
					return false;
				}
				// Without an expected hash there is nothing to check the file against, so the
				// download is not attempted.
				if (string.IsNullOrEmpty(updateDetails.sha256))
				{
					Log.ToFile("Installer SHA-256 is null or empty");
					return false;
				}
				Uri uri = new(updateDetails.uri);

				// Only https is accepted; http, file and other schemes fall to the else branch and
				// return false.
				if (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
				{
					using (var client = new HttpClient())
					{
						Log.ToFile($"Downloading from: {updateDetails.uri}");
						using (var downloadStream = await client.GetStreamAsync(updateDetails.uri))
						{
							Log.ToFile($"Saving executable as: {downloadPath}");
							// This stream is closed at the end of its block, before
							// FileMatchesSha256 reopens the file, so the hash covers all the
							// written bytes.
							using (var fileStream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write))
							{
								await downloadStream.CopyToAsync(fileStream);
								await fileStream.FlushAsync();
							}
						}
					}
					Log.ToFile("Executable downloaded");

					// On a mismatch the file is deleted before returning so a rejected installer
					// is not left behind; a failed delete is only logged.
					if (!FileMatchesSha256(downloadPath, updateDetails.sha256!))
					{
						Log.ToFile("Downloaded executable does not match the expected SHA-256");
						try
						{
							File.Delete(downloadPath);
						}
						catch (Exception ex)
						{
							Log.ToFile($"Warning: Could not delete downloaded executable: {ex.Message}");
						}
						return false;
					}
				}
				else
				{
					Log.ToFile($"Unsupported URI scheme: {uri.Scheme}");
					return false;
				}

				Log.ToFile("Running installer");
				using Process process = new()
				{
					StartInfo =
					{
						FileName = downloadPath,
						UseShellExecute = false,
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden
					}
				};
				// Runs the installer directly, with no shell or window, and blocks this thread
				// until it exits.
				process.Start();
				process.WaitForExit();
				int exitCode = process.ExitCode;
				Log.ToFile($"Installer completed with exit code: {exitCode}");

				// Always delete the downloaded executable after running it
				try
				{
					File.Delete(downloadPath);
				}
				catch (Exception ex)
				{
					Log.ToFile($"Warning: Could not delete downloaded executable: {ex.Message}");
				}

				// Exit code 0 is the only success value; CheckAndApplyUpdates uses it to decide
				// whether to record the new version.
				return exitCode == 0;
			}
			catch (Exception ex)
			{
				Log.ToFile($"Exception during DownloadUpdateExe: {ex.Message}");
			}

			return false;
		}

		/// <summary>
		/// Compares the file's SHA-256 with the trimmed expected value in either of two forms. The
		/// hex form is 64 characters in any letter case: BitConverter gives dash-separated
		/// uppercase pairs and the dashes are removed. The Base64 form is 44 characters and
		/// compared case-sensitively. Exceptions from opening or reading the file reach the caller.
		/// </summary>
		private static bool FileMatchesSha256(string path, string expected)
		{
			using (var sha = SHA256.Create())
			using (var stream = File.OpenRead(path))
			{
				byte[] hash = sha.ComputeHash(stream);
				string hex = BitConverter.ToString(hash).Replace("-", string.Empty);
				string expectedTrimmed = expected.Trim();
				return string.Equals(hex, expectedTrimmed, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(Convert.ToBase64String(hash), expectedTrimmed, StringComparison.Ordinal);
			}
		}

		/// <summary>
		/// Reads analytics.device_fingerprint from the JSON file Local State under the user data
		/// directory's User Data folder. A missing directory, file or property, or any parse error,
		/// yields null.
		/// </summary>
		private static string? GetDeviceFingerprintFromLocalState()
		{
			try
			{
				string? userDataDir;
				if (!UserData.GetUserDataDirectory(out userDataDir))
					return null;
				string localStatePath = Path.Combine(userDataDir!, "User Data", "Local State");
				if (!File.Exists(localStatePath))
					return null;
				string json = File.ReadAllText(localStatePath);
				using (var doc = JsonDocument.Parse(json))
				{
					if (doc.RootElement.TryGetProperty("analytics", out var analytics)
						&& analytics.TryGetProperty("device_fingerprint", out var fingerprintEl))
						return fingerprintEl.GetString();
				}
			}
			catch (Exception ex)
			{
				Log.ToFile($"Error reading device_fingerprint from LocalState: {ex.Message}");
			}
			return null;
		}

		/// <summary>
		/// Fetches and deserializes the release description from
		/// Program.InstallerDownloadDetailsURI. A non-success status is turned into an exception so
		/// the shared catch logs it and null is returned. A body without versionNumber also returns
		/// null.
		/// </summary>
		public static async Task<InstallerVersionModel?> GetLatestVersionDetails()
		{
			InstallerVersionModel? installerDetails = null;
			try
			{
				using (var downloadDetailsClient = new HttpClient())
				{
					var downloadDetailsUri = Program.InstallerDownloadDetailsURI;
					// When a fingerprint is found it is added as the query parameter
					// hashedFingerprint, joined with & if the URI already has a query: ?a=1
					// becomes ?a=1&hashedFingerprint=<escaped value>.
					string? hashedFingerprint = GetDeviceFingerprintFromLocalState();
					if (!string.IsNullOrEmpty(hashedFingerprint))
					{
						var uriBuilder = new UriBuilder(downloadDetailsUri);
						var query = uriBuilder.Query.TrimStart('?');
						var separator = string.IsNullOrEmpty(query) ? "" : "&";
						uriBuilder.Query = query + separator + Uri.EscapeDataString("hashedFingerprint") + "=" + Uri.EscapeDataString(hashedFingerprint);
						downloadDetailsUri = uriBuilder.ToString();
					}
					var response = await downloadDetailsClient.GetAsync(downloadDetailsUri);
					if (response.IsSuccessStatusCode)
					{
						string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
						// System.Text.Json matches property names case-sensitively by default, so
						// the JSON keys must be spelled exactly like the lower-case model
						// properties.
						installerDetails = System.Text.Json.JsonSerializer.Deserialize<InstallerVersionModel>(content);
						if (installerDetails?.versionNumber == null)
						{
							Log.ToFile("Installer details or version number is null");
							return null;
						}
					}
					else
					{
						throw new Exception();
					}
				}
			}
			catch (Exception ex)
			{
				Log.ToFile($"Exception getting installer details: {ex.Message}");
			}
			return installerDetails;
		}

		/// <summary>
		/// Reads the value pv from HKCU Software\Blazer. version stays null when the key is absent
		/// and becomes empty when the value is absent; both cases, and any exception, return false.
		/// </summary>
		public static bool GetCurrentVersionFromRegistry(out string version)
		{
			version = null;
			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Blazer"))
				{
					if (key != null)
					{
						version = key.GetValue("pv")?.ToString() ?? string.Empty;
					}
				}
			}
			catch (Exception ex)
			{
				Log.ToFile($"Error reading registry: {ex.Message}");
			}

			if (string.IsNullOrEmpty(version))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Follows the same rules as GetCurrentVersionFromRegistry, for the value opv.
		/// </summary>
		public static bool GetOpenedVersionFromRegistry(out string version)
		{
			version = null;
			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Blazer"))
				{
					if (key != null)
					{
						version = key.GetValue("opv")?.ToString() ?? string.Empty;
					}
				}
			}
			catch (Exception ex)
			{
				Log.ToFile($"Error reading opv from registry: {ex.Message}");
			}

			if (string.IsNullOrEmpty(version))
			{
				return false;
			}
			return true;
		}

		public static bool GetCurrentVersionFromDirectory(string blazerBasePath, out string version)
		{
			version = null;
			try
			{
				string appPath = Path.Combine(blazerBasePath, "Application");
				if (!Directory.Exists(appPath))
				{
					return false;
				}

				string versionPattern = @"^\d+\.\d+\.\d+\.\d+$";
				var regex = new System.Text.RegularExpressions.Regex(versionPattern);
				var versionDirs = Directory.GetDirectories(appPath)
					.Where(dir => regex.IsMatch(Path.GetFileName(dir)))
					.ToList();

				if (!versionDirs.Any())
				{
					return false;
				}

				// The regex guarantees the format, but a part too large for an int still makes
				// Version.Parse throw; the empty catch then returns false.
				string highestVersionDir = versionDirs
					.OrderByDescending(dir => System.Version.Parse(Path.GetFileName(dir)))
					.First();

				version = Path.GetFileName(highestVersionDir);
				return true;
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Creates the key if needed and writes pv, the value GetCurrentVersionFromRegistry reads
		/// on the next pass.
		/// </summary>
		public static bool UpdateBlazerVersionInRegistry(string version)
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Blazer"))
				{
					if (key != null)
					{
						key.SetValue("pv", version);
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Log.ToFile($"Error updating registry version: {ex.Message}");
			}
			return false;
		}

		/// <summary>
		/// Narrows candidates by process name first, then requires the full main-module path to
		/// equal executablePath, ignoring case. A program with the same name in another folder
		/// therefore does not count.
		/// </summary>
		public static bool IsBlazerRunning(string executablePath)
		{
			try
			{
				var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath));
				foreach (var process in processes)
				{
					try
					{
						// Reading MainModule can throw for processes this one may not inspect;
						// such a process is logged and skipped instead of ending the search.
						string? processPath = process.MainModule?.FileName;
						if (!string.IsNullOrEmpty(processPath) &&
							string.Equals(processPath, executablePath, StringComparison.OrdinalIgnoreCase))
						{
							return true;
						}
					}
					catch (Exception ex)
					{
						Log.ToFile($"Error checking process details: {ex.Message}");
						continue;
					}
				}
			}
			catch (Exception ex)
			{
				Log.ToFile($"Error checking if program is running: {ex.Message}");
			}
			return false;
		}

		/// <summary>
		/// Runs one full update pass and returns true only when an installer was downloaded,
		/// verified and exited with code 0.
		/// </summary>
		public static async Task<bool> CheckAndApplyUpdates()
		{
			string updateDirectory = null;
			try
			{
				string currentVersion = null;
				string userDataPath = null;
				if (!UserData.GetUserDataDirectory(out userDataPath))
				{
					Log.ToFile("Could not get user data directory");
					return false;
				}

				// A fresh GUID-named directory for each pass keeps the downloads of separate runs
				// apart.
				updateDirectory = UserData.CreateUniqueTempDirectory("blazer_update_temp");
				if (string.IsNullOrEmpty(updateDirectory))
				{
					Log.ToFile("Failed to create temp update directory");
					return false;
				}

				// Register this directory for cleanup in case of unclean exit
				TempDirectoryCleanup.RegisterTempDirectory(updateDirectory);

				// The registry value is tried first; the directory scan under the user data path
				// runs only when pv is missing or empty. Returning here skips the CleanupDirectory
				// call below.
				if (!GetCurrentVersionFromRegistry(out currentVersion) && !GetCurrentVersionFromDirectory(userDataPath, out currentVersion))
				{
					Log.ToFile("Could not determine current version.");
					return false;
				}
				// Check for updates
				InstallerVersionModel? updateDetails = await CheckForUpdates(currentVersion);

				bool updateSuccess = false;
				if (updateDetails != null && updateDetails.versionNumber != null)
				{
					Log.ToFile($"Update available: {updateDetails.versionNumber}");

					// Send impression for cfu source
					ImpressionsSend.SendImpressionAsync(updateDetails.versionNumber, "cfu");

					// Download and run the install executable
					if (await DownloadUpdateExe(updateDetails, updateDirectory))
					{
						Log.ToFile("Installer completed successfully.");
						updateSuccess = true;
					}
					else
					{
						Log.ToFile("Installer failed!");
					}
				}
				else
				{
					Log.ToFile("No update needed");
				}

				// Cleanup and finish
				Log.ToFile($"Removing Update dir: {updateDirectory}");
				// Cleanup runs on both success and failure, before the registry write; the catch
				// repeats it for exceptions thrown after the directory exists.
				TempDirectoryCleanup.CleanupDirectory(updateDirectory, true);

				// Update registry version if successful
				if (updateSuccess && updateDetails != null && updateDetails.versionNumber != null)
				{
					// pv is written only after a successful install, so after a failed attempt the
					// next pass still sees the old version.
					UpdateBlazerVersionInRegistry(updateDetails.versionNumber);
					Log.ToFile($"Successfully updated to version: {updateDetails.versionNumber}");
				}

				return updateSuccess;
			}
			catch (Exception ex)
			{
				Log.ToFile($"Error during update process: {ex.Message}\n{ex.StackTrace}");
				if (!string.IsNullOrEmpty(updateDirectory))
				{
					TempDirectoryCleanup.CleanupDirectory(updateDirectory, true);
				}
				return false;
			}
		}
	}
}
