/*
 * Oracle prerequisite: construction checks the connection string with the Oracle builder and reads
 * the server version once. Check passes when that version is equal to or above the expected one.
 * It also throws when the recycle bin is on, unless a feature turns that into a warning.
 */
using Oracle.ManagedDataAccess.Client;

namespace Sellezo.Updater.Prerequisites;

public class Oracle : Database
{
    private const string sqlProductVersion = "SELECT version FROM PRODUCT_COMPONENT_VERSION WHERE product LIKE 'Oracle%'";
    private const string sqlRecycleBinStatus = "SELECT value FROM V$PARAMETER WHERE name = 'recyclebin'";

    public Oracle(string expectedVersion, ISiteInfo siteInfo)
        : base(expectedVersion, siteInfo)
    {
        CheckConnectionString<OracleConnectionStringBuilder>();
        ActualVersion = GetActualVersion();
        ExpectedVersion = expectedVersion;
    }

    private bool GetRecycleBinStatus()
    {
        string result = DbRepository.ExecuteScalarSql(sqlRecycleBinStatus).ToString();
        // The parameter value is compared with 'ON' ignoring case; any other value counts as off.
        return string.Equals("ON", result, StringComparison.InvariantCultureIgnoreCase);
    }

    private void CheckRecycleBinStatus()
    {
        bool hasRecycleBin = GetRecycleBinStatus();
        if (hasRecycleBin)
        {
            bool skipThrowExc = FeatureProvider.GetFeature("SkipThrowExceptionWithOracleBin");
            if (skipThrowExc)
            {
                Logger.WriteLineWarning("Recycle bin for Oracle is enabled");
            }
            else
            {
                throw new Exception("Recycle bin for Oracle is enabled");
            }
        }
    }

    private string GetActualVersion()
    {
        string fullVersionString = DbRepository.ExecuteScalarSql(sqlProductVersion).ToString();
        string[] fullVersionArray = (string.IsNullOrWhiteSpace(fullVersionString) ? notAvailableVersion : fullVersionString).Split('.');
        return string.Join('.', fullVersionArray.Take(4));
    }

    public override bool Check()
    {
        bool actual = Version.TryParse(ActualVersion, out var actualVersion);
        bool expected = Version.TryParse(ExpectedVersion, out var expectedVersion);
        // A string that does not parse gives false.
        bool check = actualVersion >= expectedVersion;
        // Runs after the comparison and throws whatever the version result is.
        CheckRecycleBinStatus();
        return actual && expected && check;
    }

    public override string ToString()
    {
        return $"Oracle version: expected '{ExpectedVersion}', actual '{ActualVersion}'";
    }
}
