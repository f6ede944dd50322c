using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BlazerUpdater
{
	/// <summary>
	/// Sends impressions to the address in App.config's ImpressionsURI.
	/// </summary>
	public static class ImpressionsSend
	{
		private static readonly string? ImpressionsURI = ConfigurationManager.AppSettings["ImpressionsURI"];

		/// <summary>
		/// Posts the offered version and the source as JSON. Nobody awaits it, so every failure
		/// is logged here.
		/// </summary>
		public static async Task SendImpressionAsync(string version, string source)
		{
			try
			{
				using (var client = new HttpClient())
				{
					string json = JsonSerializer.Serialize(new { version, source });
					var response = await client.PostAsync(ImpressionsURI, new StringContent(json, Encoding.UTF8, "application/json"));
					Log.ToFile($"Impression sent: {source} {version}, status {(int)response.StatusCode}");
				}
			}
			catch (Exception ex)
			{
				Log.ToFile($"Error sending impression: {ex.Message}");
			}
		}
	}
}
