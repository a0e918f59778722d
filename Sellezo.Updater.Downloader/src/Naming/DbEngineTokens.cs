/*
 * Translates a configured engine name into the token used in package and scenario file names.
 * Parsing goes through EnumNames, so the name is trimmed and matched ignoring case. MSSQL and
 * AzureSQL share one token, while Oracle and PostgreSQL keep their own. Any other member or
 * unrecognized name gives no token.
 */
using Sellezo.Updater.DbRepositories;

namespace Sellezo.Updater.Downloader.Naming;

/// <summary>
/// Maps a persisted database-engine name to its update package file-name DB engine token, which
/// drives package selection rather than the connection string format.
/// </summary>
public static class DbEngineTokens
{
    /// <summary>
    /// Maps a persisted database-engine name to its file-name DB engine token.
    /// </summary>
    /// <param name="dbEngineType">The persisted database engine name.</param>
    /// <param name="token">When this method returns, the DB engine token; otherwise, null.</param>
    public static bool TryGetToken(string dbEngineType, out string? token)
    {
        token = EnumNames.TryParse<DbEngineType>(dbEngineType, out DbEngineType engine)
            ? engine switch
            {
                DbEngineType.MsSql or DbEngineType.AzureSql => "MSSQL",
                DbEngineType.Oracle => "Oracle",
                DbEngineType.PostgreSql => "PostgreSQL",
                _ => null,
            }
            : null;
        // The result follows the token, so an engine member without a file-name token reports
        // false just like an unknown name.
        return token is not null;
    }

    /// <summary>
    /// Gets the recognized persisted database-engine names; selection validates the configured
    /// name against this list rather than against one file-name token, because AzureSQL shares
    /// the MSSQL package while still being a distinct recognized type.
    /// </summary>
    public static IReadOnlyList<string> SupportedTypes { get; } =
        [nameof(DbEngineType.MsSql), nameof(DbEngineType.AzureSql), nameof(DbEngineType.Oracle), nameof(DbEngineType.PostgreSql)];
}
