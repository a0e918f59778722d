/*
 * Declares the database operations the updater runs on a site: scripts that return a scalar, a
 * success flag or a reader, reading and changing the connection-string timeout, reading a system
 * setting, and dictionary-driven backup and restore. Most operations have two overloads, one
 * taking an explicit connection string and optional timeout and one taking only the script or
 * parameters.
 */
using System.Data.Common;

namespace Sellezo.Updater.DbRepositories;

public interface IDbRepository
{
    bool WriteOutput { get; set; }
    string TimeoutKey { get; }
    string ConnectionStringTemplate { get; }

    object ExecuteScalarSql(string connectionString, string script, int? timeOut = null);
    object ExecuteScalarSql(string script);
    bool ExecuteSql(string connectionString, string script, int? timeOut = null);
    bool ExecuteSql(string script);
    /// <summary>
    /// DbDataReader is disposable, so the caller owns the returned reader and must dispose it to
    /// release it.
    /// </summary>
    DbDataReader ExecuteReader(string connectionString, string script, int? timeOut = null);
    DbDataReader ExecuteReader(string script);
    string GetConnectionStringTimeout();
    string SetConnectionStringTimeout(string timeOut);
    string GetSysSettingValue(string sysSettingCode);
    bool Backup(Dictionary<string, string> backupParams);
    bool Backup(string connectionString, Dictionary<string, string> backupParams);
    bool Restore(Dictionary<string, string> backupParams);
    bool Restore(string connectionString, Dictionary<string, string> backupParams);
}
