/*
 * Splits a database connection string into the server, database and credentials the updater
 * reports and hands to scenarios. Each engine's own client builder reads the string, so every
 * synonym the client accepts (Host or Server, UID or User ID) is understood, and a string the
 * client would refuse names no target. The target is the one server and database a string points
 * at; two strings that differ only in their credentials point at the same database.
 */
namespace Sellezo.Updater.SiteEnvironment;

using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Sellezo.Updater.DbRepositories;

public sealed class DbConnectionParts
{
    private const string MaskedValue = "****";

    /// <summary>
    /// Parts of an unknown connection string: everything null and no target.
    /// </summary>
    public static DbConnectionParts None { get; } = new(null, null, null, null, null, "no connection string is known");

    public string DbServer { get; }
    public string Database { get; }
    public string UserName { get; }
    public string Password { get; }

    /// <summary>
    /// True when the string names one server and one database.
    /// </summary>
    public bool HasTarget => _problem == null;

    /// <summary>
    /// The database and server, for example "database 'shop' on 'db1:5432'", or why the string
    /// names no single one.
    /// </summary>
    public string Target => _problem ?? $"database '{Database}' on '{_server}'";

    private readonly string _server;
    private readonly string _problem;

    private DbConnectionParts(string dbServer, string server, string database, string userName, string password,
        string problem)
    {
        DbServer = dbServer;
        Database = database;
        UserName = userName;
        Password = password;
        _server = server;
        _problem = problem
            ?? (string.IsNullOrEmpty(server) ? "it names no server"
                : string.IsNullOrEmpty(database) ? "it names no database" : null);
    }

    /// <summary>
    /// MS SQL and Azure SQL strings go through SqlConnectionStringBuilder. On Oracle the schema
    /// is the user's own, so the user names the database. A PostgreSQL target includes the port,
    /// which defaults to 5432.
    /// </summary>
    public static DbConnectionParts Parse(string connectionString, DbEngineType engine)
    {
        try
        {
            switch (engine)
            {
                case DbEngineType.PostgreSql:
                    var npgsql = new NpgsqlConnectionStringBuilder(connectionString);
                    return new DbConnectionParts(npgsql.Host, npgsql.Host == null ? null : $"{npgsql.Host}:{npgsql.Port}",
                        npgsql.Database, npgsql.Username, npgsql.Password,
                        npgsql.Host?.Contains(',') == true ? $"it names several servers: '{npgsql.Host}'" : null);
                case DbEngineType.Oracle:
                    var oracle = new OracleConnectionStringBuilder(connectionString);
                    return new DbConnectionParts(oracle.DataSource, oracle.DataSource, oracle.UserID, oracle.UserID,
                        oracle.Password, null);
                default:
                    var sql = new SqlConnectionStringBuilder(connectionString);
                    return new DbConnectionParts(sql.DataSource, sql.DataSource, sql.InitialCatalog, sql.UserID,
                        sql.Password, null);
            }
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or DbException)
        {
            return new DbConnectionParts(null, null, null, null, null, exception.Message);
        }
    }

    /// <summary>
    /// Checks only the key=value syntax every engine shares; returns null when it holds.
    /// </summary>
    public static string GetSyntaxError(string connectionString)
    {
        try
        {
            _ = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return null;
        }
        catch (ArgumentException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Replaces every password value (Password, Pwd, Psw and keys ending so) with the mask; the
    /// keys come back in lower case. A string that cannot be read is masked whole; null stays null.
    /// </summary>
    public static string Mask(string connectionString)
    {
        if (connectionString == null || GetSyntaxError(connectionString) != null)
        {
            return connectionString == null ? null : MaskedValue;
        }

        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        foreach (string key in builder.Keys.Cast<string>().ToArray())
        {
            if (Regex.IsMatch(key, "(password|pwd|psw)$", RegexOptions.IgnoreCase))
            {
                builder[key] = MaskedValue;
            }
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// False whenever either side names no target.
    /// </summary>
    public bool PointsAtSameDatabase(DbConnectionParts other) =>
        HasTarget && other is { HasTarget: true } && string.Equals(Target, other.Target, StringComparison.OrdinalIgnoreCase);
}
