/*
 * Holds one installer release as System.Text.Json deserializes it; each property name must match
 * its JSON key exactly.
 */
using System.Text.Json.Serialization;

namespace BlazerUpdater.Models
{
	public class InstallerVersionModel
	{
		public string? id { get; set; }
		public string? versionNumber { get; set; }
		public string? sha256 { get; set; }
		public string? uri { get; set; }
		public int deployPercent { get; set; }
		public string? releaseNotes { get; set; }
	}
}
