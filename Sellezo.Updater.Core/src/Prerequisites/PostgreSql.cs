/*
 * PostgreSQL prerequisite: construction checks the connection string with the Npgsql builder and
 * reads the server version once. Check passes when that version is equal to or above the expected
 * one.
 */
using Npgsql;

namespace Sellezo.Updater.Prerequisites;

public class PostgreSql : Database
{
    /// <summary>
    /// Dollar quoting holds the regex, which takes the first 'digits.digits' in the version() text;
    /// 'PostgreSQL 15.4 on …' gives '15.4'.
    /// </summary>
    private const string sqlProductVersion = @"SELECT substring(version() from $$(\d+\.\d+)$$)";

    public PostgreSql(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
    {
        CheckConnectionString<NpgsqlConnectionStringBuilder>();
        ActualVersion = GetActualVersion();
        ExpectedVersion = expectedVersion;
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
        bool check = actualVersion >= expectedVersion;
        return actual && expected && check;
    }

    public override string ToString()
    {
        return $"PostgreSql version: expected '{ExpectedVersion}', actual '{ActualVersion}'";
    }
}
