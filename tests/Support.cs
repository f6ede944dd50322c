using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share HKCU\Software\Blazer, the stand-in's port and the updater's temp folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlazerUpdater.Tests
{
	/// <summary>
	/// Removes the registry keys that the tests set, and the user data directory that
	/// UserData keeps from them, before and after each test.
	/// </summary>
	public abstract class RegistryTest : IDisposable
	{
		protected const string PolicyKey = @"Software\Policies\Blazer";

		protected RegistryTest() => Dispose();

		protected static void SetValue(string key, string name, string value)
		{
			using (RegistryKey created = Registry.CurrentUser.CreateSubKey(key))
			{
				created.SetValue(name, value);
			}
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Blazer", false);
			Registry.CurrentUser.DeleteSubKeyTree(PolicyKey, false);
			typeof(UserData).GetField("_blazer_user_data_dir_path", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, "");
		}
	}

	/// <summary>
	/// A python3 program run from the test folder (the stand-in update server, or a plain HTTP
	/// server), with its output kept.
	/// </summary>
	public sealed class PythonProcess : IDisposable
	{
		private readonly Process process;
		private readonly List<string> lines = [];

		public PythonProcess(string arguments, string readyText)
		{
			var startInfo = new ProcessStartInfo("python3", "-u " + arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
			};
			process = Process.Start(startInfo)!;
			process.OutputDataReceived += Keep;
			process.ErrorDataReceived += Keep;
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			Assert.True(WaitFor(readyText), $"python3 {arguments} did not start: {Output}");
		}

		public string Output
		{
			get { lock (lines) return string.Join("\n", lines); }
		}

		public bool WaitFor(string text)
		{
			for (int i = 0; i < 200 && !Output.Contains(text); i++)
			{
				Thread.Sleep(50);
			}
			return Output.Contains(text);
		}

		private void Keep(object sender, DataReceivedEventArgs e)
		{
			lock (lines) lines.Add(e.Data ?? string.Empty);
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
		}
	}
}
