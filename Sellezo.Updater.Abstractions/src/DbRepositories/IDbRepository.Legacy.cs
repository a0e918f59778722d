/*
 * Runs SQL scripts as a scalar query, a bool-returning command or a data reader, reads a system
 * setting by code, manages a connection-string timeout, and backs up or restores from parameter
 * dictionaries. Each execute, backup and restore call has two forms: one takes an explicit
 * connection string, plus an optional timeout for the execute calls, and the other omits it.
 */
using System.Collections.Generic;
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
