/*
 * Reports the Azure SQL database compatibility level and its matching year label. The constructor
 * validates the connection string, loads the level-to-label map from a JSON file in
 * ConfigurationDirectory, queries the level, then maps it, so the map must be loaded before
 * GetYearVersion runs. Check always returns true, so this item only adds its version line to the
 * log.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Sellezo.Updater;

namespace Sellezo.Updater.Prerequisites
{
	public class AzureSql : Database
	{
		private const string sqlCompatibilityLevel = @"SELECT compatibility_level FROM sys.databases WHERE name = DB_NAME();";

		private const string KnownVersionsFileName = "azuresqlKnownVersions.json";
		private Dictionary<string, string> KnownVersions { get; set; }
		private string ActualYearVersion { get; set; }

		public AzureSql(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
		{
			this.CheckConnectionString<Microsoft.Data.SqlClient.SqlConnectionStringBuilder>();

			KnownVersions = GetKnownVersions();
			ActualVersion = GetActualVersion();
			ActualYearVersion = GetYearVersion(ActualVersion);
		}

		private string GetActualVersion()
		{
			var result = DbRepository.ExecuteScalarSql(sqlCompatibilityLevel).ToString();
			return string.IsNullOrWhiteSpace(result) ? notAvailableVersion : result;
		}

		private string GetYearVersion(string actualVersion)
		{
			// A level missing from the JSON map yields the not-available marker rather than an
			// error.
			return KnownVersions.TryGetValue(actualVersion, out var result) ? result : notAvailableVersion;
		}

		public static Dictionary<string, string> GetKnownVersions()
		{
			var jsonString = File.ReadAllText(Path.Combine(ConfigurationDirectory, KnownVersionsFileName));
			return JsonSerializer.Deserialize<Dictionary<string, string>>(jsonString);
		}

		public override bool Check()
		{
			return true;
		}

		public override string ToString()
		{
			return $"Azure SQL actual version '{ActualYearVersion}' (compatibility level '{ActualVersion}')";
		}
	}
}
