/*
 * Decides whether the connected SQL Server is at least an expected release and service pack. The
 * constructor reads the product version and product level, keeps the major number as the release,
 * and names it through a JSON table keyed by major version. The expected value is a year name with
 * an optional service pack, and the year is mapped back to a release through the same table. Check
 * compares the release first and the service pack second.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace Sellezo.Updater.Prerequisites
{
    public class SqlServer : Database
    {
        private const string sqlProductVersion = "SELECT SERVERPROPERTY('ProductVersion')";
        private const string sqlProductLevel = "SELECT SERVERPROPERTY('ProductLevel')";
        private const string KnownVersionsFileName = "mssqlKnownVersions.json";

        private Dictionary<int, string> KnownVersions { get; set; }
        private string ActualYearVersion { get; set; }
        private string ExpectedYearVersion { get; set; }

        public SqlServer(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
        {
            CheckConnectionString<SqlConnectionStringBuilder>();
            KnownVersions = GetKnownVersions();
            ActualVersion = ReadVersion(sqlProductVersion);
            ActualRelease = GetReleaseFromVersion(ActualVersion);
            ActualProductLevel = GetActualProductLevel();
            ActualYearVersion = GetYearVersion(ActualRelease, ActualProductLevel);
            ExpectedYearVersion = expectedVersion;
            // Splitting on whitespace turns "2019 SP2" into "2019" and "SP2". A null expected
            // value gives a single null entry, so the year lookup finds nothing and the expected
            // release stays 0.
            string[] versionParts = expectedVersion?.Split() ?? new string[1];
            var year = versionParts[0];
            ExpectedRelease = GetReleaseFromYear(year);
            if (versionParts.Length > 1)
            {
                ExpectedProductLevel = GetProductLevelInt(versionParts[1]);
            }
        }

        private static Dictionary<int, string> GetKnownVersions()
        {
            return JsonSerializer.Deserialize<Dictionary<int, string>>(File.ReadAllText(Path.Combine(ConfigurationDirectory, KnownVersionsFileName)));
        }

        private string GetYearVersion(int release, int productLevel)
        {
            KnownVersions.TryGetValue(release, out string yearVersion);
            // An unknown release newer than every key shows the newest name plus "+". For example,
            // release 17 with top key 16 named X shows "X+". An older unknown release shows the
            // not-available text.
            if (string.IsNullOrEmpty(yearVersion))
            {
                int maxKnownVersion = KnownVersions.Keys.Max();
                if (release > maxKnownVersion)
                {
                    yearVersion = KnownVersions[maxKnownVersion] + "+";
                }
                else
                {
                    yearVersion = notAvailableVersion;
                }
            }
            else
            {
                string productLevelString = GetProductLevelString(productLevel);
                yearVersion += $" {productLevelString}";
            }
            return yearVersion;
        }

        private static int GetReleaseFromVersion(string versionString)
        {
            // Only the major part is kept, so "15.0.2000.5" gives 15. An unparsable string gives
            // 0.
            return Version.TryParse(versionString, out Version version) ? version?.Major ?? 0 : 0;
        }

        private int GetReleaseFromYear(string year)
        {
            // This is a reverse lookup by exact, case-sensitive name. An unlisted year gives the
            // default key 0.
            return KnownVersions.FirstOrDefault(v => v.Value.Equals(year)).Key;
        }

        private int GetActualProductLevel()
        {
            return GetProductLevelInt(DbRepository.ExecuteScalarSql(sqlProductLevel).ToString());
        }

        private static string GetProductLevelString(int productLevel)
        {
            return productLevel == 0 ? "RTM" : $"SP{productLevel}";
        }

        private static int GetProductLevelInt(string productLevel)
        {
            // "SP2" gives 2. Anything else that is not "SP" followed by an integer counts as 0,
            // including "RTM", blank and "CU3".
            return string.IsNullOrWhiteSpace(productLevel) || productLevel.Equals("RTM") || !productLevel.Contains("SP") || !int.TryParse(productLevel.Replace("SP", string.Empty), out int productInt) ? 0 : productInt;
        }

        public override bool Check()
        {
            // An expected release of 0 always fails. A higher actual release passes at any service
            // pack, for example 15 RTM against 14 SP3. The same release needs an equal or higher
            // service pack.
            return ExpectedRelease == 0 ? false : ActualRelease > ExpectedRelease ? true : ActualRelease == ExpectedRelease && ActualProductLevel >= ExpectedProductLevel;
        }

        public override string ToString()
        {
            return $"MS SQL Server version: expected '{ExpectedYearVersion}', actual '{ActualYearVersion}'";
        }
    }
}
