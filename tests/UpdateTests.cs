/*
 * Runs the update job against update_server.py, which each test starts on the port of the
 * configured details address and which serves the built blazer_installer.exe. The tests cover a
 * full update, a refused older version, the scheme and digest checks on the download, the
 * fingerprint in the details query, and a 404 for details. Program.InstallerDownloadDetailsURI is
 * static, so tests that change it restore it in finally.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace BlazerUpdater.Tests
{
	/// <summary>
	/// The update job against the stand-in update server, on the port of the program's settings.
	/// </summary>
	public class UpdateTests : RegistryTest
	{
		/// <summary>
		/// Kept so that tests which rewrite the address can put it back.
		/// </summary>
		private static readonly string ConfiguredDetailsURI = Program.InstallerDownloadDetailsURI;
		private static readonly int Port = new Uri(ConfiguredDetailsURI).Port;

		/// <summary>
		/// Each server offers the given version and counts as ready once it prints listening.
		/// </summary>
		private static PythonProcess StandIn(string version) =>
			new($"update_server.py {version} --port {Port} --installer blazer_installer.exe", "listening");

		private static string[] UpdateDirectories() => Directory.GetDirectories(Path.GetTempPath(), "blazer_update_temp_*");

		[Fact]
		public async Task A_newer_version_is_downloaded_installed_and_recorded()
		{
			UpdateUtils.UpdateBlazerVersionInRegistry("1.0.0.0");
			// These are update folders left by earlier runs. After the update the set must be
			// unchanged, which shows that the run removed its own folder.
			string[] leftOver = UpdateDirectories();
			using (var server = StandIn("2.0.0.0"))
			{
				Assert.True(await UpdateUtils.CheckAndApplyUpdates());

				Assert.True(UpdateUtils.GetCurrentVersionFromRegistry(out string pv));
				Assert.Equal("2.0.0.0", pv);
				Assert.Equal(leftOver, UpdateDirectories());
				Assert.Contains("\"GET /installer HTTP/1.1\" 200", server.Output);
				// The impression is posted without being awaited, so the test polls the server log
				// for it instead of checking once.
				Assert.True(server.WaitFor("\"source\":\"cfu\""), server.Output);
			}
		}

		[Fact]
		public async Task A_version_that_is_not_newer_is_not_downloaded()
		{
			UpdateUtils.UpdateBlazerVersionInRegistry("2.0.0.0");
			using (var server = StandIn("1.9.0.0"))
			{
				Assert.False(await UpdateUtils.CheckAndApplyUpdates());

				Assert.Contains("GET /details", server.Output);
				Assert.DoesNotContain("/installer", server.Output);
				Assert.True(UpdateUtils.GetCurrentVersionFromRegistry(out string pv));
				Assert.Equal("2.0.0.0", pv);
			}
		}

		[Fact]
		public async Task The_installer_runs_only_from_https_with_a_matching_digest()
		{
			string updateDirectory = UserData.CreateUniqueTempDirectory("blazer_test");
			string downloadPath = Path.Combine(updateDirectory, "blazer_installer.exe");
			byte[] hash;
			using (var sha = SHA256.Create())
			{
				// This is the digest of the same file that the server serves. The form that is
				// accepted is its Base64 text.
				hash = sha.ComputeHash(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "blazer_installer.exe")));
			}
			using (var server = StandIn("2.0.0.0"))
			{
				var details = (await UpdateUtils.GetLatestVersionDetails())!;

				details.sha256 = new string('0', 64);
				// With this digest the file is fetched, fails the check and is not kept.
				Assert.False(await UpdateUtils.DownloadUpdateExe(details, updateDirectory));
				Assert.Contains("GET /installer", server.Output);
				Assert.False(File.Exists(downloadPath));

				details.sha256 = Convert.ToBase64String(hash);
				Assert.True(await UpdateUtils.DownloadUpdateExe(details, updateDirectory));

				// A plain HTTP server with the same installer: the digest matches, the scheme does not.
				using (var plain = new PythonProcess($"-m http.server {Port + 1} --bind 127.0.0.1", "Serving HTTP"))
				{
					details.uri = $"http://127.0.0.1:{Port + 1}/blazer_installer.exe";
					// Here the same file is offered over plain HTTP. It is refused before any
					// request, as the empty server log shows. Port + 1 must be free.
					Assert.False(await UpdateUtils.DownloadUpdateExe(details, updateDirectory));
					Assert.DoesNotContain("GET", plain.Output);
				}
			}
			Directory.Delete(updateDirectory, true);
		}

		[Fact]
		public async Task The_details_request_adds_the_fingerprint_to_the_query()
		{
			string userDataDir = UserData.CreateUniqueTempDirectory("blazer_test");
			Directory.CreateDirectory(Path.Combine(userDataDir, "User Data"));
			File.WriteAllText(Path.Combine(userDataDir, "User Data", "Local State"), "{\"analytics\":{\"device_fingerprint\":\"ab c\"}}");
			SetValue(PolicyKey, "UserDataDir", userDataDir);
			// The fingerprint from Local State is appended after the existing query with &, and
			// its space is encoded as %20.
			Program.InstallerDownloadDetailsURI = ConfiguredDetailsURI + "?channel=stable";
			try
			{
				using (var server = StandIn("2.0.0.0"))
				{
					Assert.Equal("2.0.0.0", (await UpdateUtils.GetLatestVersionDetails())?.versionNumber);
					Assert.Contains("details query: channel=stable&hashedFingerprint=ab%20c", server.Output);
				}
			}
			finally
			{
				Program.InstallerDownloadDetailsURI = ConfiguredDetailsURI;
				Directory.Delete(userDataDir, true);
			}
		}

		[Fact]
		public async Task Details_that_the_server_refuses_give_null()
		{
			// This points the request at a path that the server answers with 404.
			Program.InstallerDownloadDetailsURI = ConfiguredDetailsURI.Replace("/details", "/missing");
			try
			{
				using (var server = StandIn("2.0.0.0"))
				{
					Assert.Null(await UpdateUtils.GetLatestVersionDetails());
					Assert.Contains("\"GET /missing HTTP/1.1\" 404", server.Output);
				}
			}
			finally
			{
				Program.InstallerDownloadDetailsURI = ConfiguredDetailsURI;
			}
		}
	}
}
