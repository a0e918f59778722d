/*
 * Checks the SQL Server version. The constructor validates the connection string, loads a JSON map
 * from major version number to year label, queries ProductVersion and ProductLevel, and parses the
 * expected text as a year label optionally followed by a service pack, such as '<year> SP2'. Check
 * compares the major release first and the service pack level second, and ToString shows both
 * sides as year labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellezo.Updater.DbRepositories;
using System.Text.Json;
using Sellezo.Updater;

namespace Sellezo.Updater.Prerequisites
{
	public class SqlServer : Database
	{
		private const string sqlProductVersion = @"SELECT SERVERPROPERTY('ProductVersion')";
		private const string sqlProductLevel = @"SELECT SERVERPROPERTY('ProductLevel')";

		private const string KnownVersionsFileName = "mssqlKnownVersions.json";
		private Dictionary<int, string> KnownVersions { get; set; }
		private string ActualYearVersion { get; set; }
		private string ExpectedYearVersion { get; set; }

		public SqlServer(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
		{
			this.CheckConnectionString<Microsoft.Data.SqlClient.SqlConnectionStringBuilder>();

			KnownVersions = GetKnownVersions();
			ActualVersion = GetActualVersion();
			ActualRelease = GetReleaseFromVersion(ActualVersion);
			ActualProductLevel = GetActualProductLevel();
			ActualYearVersion = GetYearVersion(ActualRelease, ActualProductLevel);

			ExpectedYearVersion = expectedVersion;
			// A null expected version becomes one null entry, whose release lookup gives 0, so
			// Check fails.
			var versions = expectedVersion?.Split() ?? new string[1];
			var yearVersion = versions[0];
			ExpectedRelease = GetReleaseFromYear(yearVersion);
			if (versions.Length > 1)
			{
				ExpectedProductLevel = GetProductLevelInt(versions[1]);
			}
		}

		private static Dictionary<int, string> GetKnownVersions()
		{
			var jsonString = File.ReadAllText(Path.Combine(ConfigurationDirectory, KnownVersionsFileName));
			return JsonSerializer.Deserialize<Dictionary<int, string>>(jsonString);
		}

		private string GetActualVersion()
		{
			var result = DbRepository.ExecuteScalarSql(sqlProductVersion).ToString();
			return string.IsNullOrWhiteSpace(result) ? notAvailableVersion : result;
		}

		private string GetYearVersion(int release, int productLevel)
		{
			// Unknown releases above the largest key show that key's label plus '+', lower unknown
			// ones show the not-available marker, and known ones get 'RTM' or 'SPn' appended.
			KnownVersions.TryGetValue(release, out var result);
			if (string.IsNullOrEmpty(result))
			{
				var maxver = KnownVersions.Keys.Max();
				if (release > maxver)
				{
					result = KnownVersions[maxver] + "+";
				}
				else
				{
					result = notAvailableVersion;
				}
			}
			else
			{
				var productLevelString = GetProductLevelString(productLevel);
				result = $"{result} {productLevelString}";
			}

			return result;
		}

		private static int GetReleaseFromVersion(string versionString)
		{
			// Takes the major part, e.g. '15.0.2000.5' gives 15; unparsable text gives 0.
			return !Version.TryParse(versionString, out var actualVerison) ? 0 : actualVerison?.Major ?? 0;
		}

		private int GetReleaseFromYear(string year)
		{
			// A label not in the map returns the default pair, so the release is 0.
			return KnownVersions
				.FirstOrDefault(v => v.Value.Equals(year)).Key;
		}

		private int GetActualProductLevel()
		{
			return GetProductLevelInt(DbRepository.ExecuteScalarSql(sqlProductLevel).ToString());
		}

		private static string GetProductLevelString(int productLevel)
			=> productLevel == 0 ? "RTM" : $"SP{productLevel}";

		private static int GetProductLevelInt(string productLevel)
		{
			// 'RTM', blank text, or text without 'SP' is level 0; 'SP2' becomes 2.
			if (string.IsNullOrWhiteSpace(productLevel)
				|| productLevel.Equals("RTM")
				|| !productLevel.Contains("SP")
				|| !int.TryParse(productLevel.Replace("SP", string.Empty), out int result))
			{
				result = 0;
			}

			return result;
		}

		public override bool Check()
		{
			// E.g. actual release 15 SP1 against expected 15 SP2 fails, while actual 16 RTM
			// against 15 SP2 passes; an expected release of 0 always fails.
			return ExpectedRelease != 0
				&& (ActualRelease > ExpectedRelease
					|| (ActualRelease == ExpectedRelease && ActualProductLevel >= ExpectedProductLevel));
		}

		public override string ToString()
		{
			return $"MS SQL Server version: expected '{ExpectedYearVersion}', actual '{ActualYearVersion}'";
		}
	}
}
