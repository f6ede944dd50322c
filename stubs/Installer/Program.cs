using System;

namespace BlazerInstaller
{
	/// <summary>
	/// Stand-in for the Blazer installer, which can't be had here. The stand-in update server serves
	/// this program; it says it ran and exits with 0, as a successful install does.
	/// </summary>
	public static class Program
	{
		public static int Main()
		{
			Console.WriteLine("Blazer installer stand-in ran");
			return 0;
		}
	}
}
