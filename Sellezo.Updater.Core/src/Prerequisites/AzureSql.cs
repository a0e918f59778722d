/*
 * Reads the Azure SQL database's compatibility level with the base Database query helper and maps
 * it to a year name from a JSON table in the configuration directory. The constructor checks the
 * connection string first, then loads the table, then reads the level, so the lookup always has
 * its table. Check always passes, so only ToString reports these values.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace Sellezo.Updater.Prerequisites
{
    public class AzureSql : Database
    {
        private const string sqlCompatibilityLevel = "SELECT compatibility_level FROM sys.databases WHERE name = DB_NAME();";
        private const string KnownVersionsFileName = "azuresqlKnownVersions.json";

        private Dictionary<string, string> KnownVersions { get; set; }
        private string ActualYearVersion { get; set; }

        public AzureSql(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
        {
            CheckConnectionString<SqlConnectionStringBuilder>();
            KnownVersions = GetKnownVersions();
            ActualVersion = ReadVersion(sqlCompatibilityLevel);
            ActualYearVersion = GetYearVersion(ActualVersion);
        }

        private string GetYearVersion(string actualVersion)
        {
            // A compatibility level that is not in the table shows the not-available text instead
            // of throwing.
            bool foundActualVersion = KnownVersions.TryGetValue(actualVersion, out string yearVersion);
            return foundActualVersion ? yearVersion : notAvailableVersion;
        }

        public static Dictionary<string, string> GetKnownVersions()
        {
            // The keys are compatibility levels as strings. A missing or malformed file throws
            // from the constructor.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(ConfigurationDirectory, KnownVersionsFileName)));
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
