using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Sellezo.Updater.DbRepositories;

public abstract class BaseDbRepository : IDbRepository
{
	/// <summary>
	/// Get SysSetting value query template without `schema` format parameter
	/// </summary>
	protected static string GetSysSettingValueQueryTemplate => @"select ssv.""TextValue""
from ""SysSettings"" ss
inner join ""SysSettingsValue"" ssv on ss.""Id"" = ssv.""SysSettingsId""
where ss.""Code"" = '{0}'";

	/// <summary>
	/// Logger
	/// </summary>
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
	public bool WriteOutput { get; set; }

	/// <summary>
	/// Connection string
	/// </summary>
	protected readonly string ConnectionString;

	/// <summary>
	/// SQL execution timeout
	/// </summary>
	protected readonly int? TimeOut;

	/// <summary>
	/// Connection timeout key
	/// </summary>
	public abstract string TimeoutKey { get; }
	public abstract string ConnectionStringTemplate { get; }


	/// <summary>
	/// Execute SQL
	/// </summary>
	/// <param name="script">Sql script</param>
	/// <returns>Result of execution</returns>
	public abstract object ExecuteScalarSql(string connectionString, string script, int? timeOut = null);

	/// <summary>
	/// Execute SQL
	/// </summary>
	/// <param name="script">Sql script</param>
	/// <returns>Result of execution</returns>
	public abstract bool ExecuteSql(string connectionString, string script, int? timeOut = null);

	/// <summary>
	/// Execute SQL
	/// </summary>
	/// <param name="script">Sql script</param>
	/// <returns>Result of execution</returns>
	public abstract DbDataReader ExecuteReader(string connectionString, string script, int? timeOut = null);

	/// <summary>
	/// Database backup.
	/// </summary>
	/// <param name="connectionString">Database connection string.</param>
	/// <param name="backupParams">Backup params (Database backup path, Frequency for MsSQL).</param>
	/// <returns>True if backup was successful, otherwise false.</returns>
	public abstract bool Backup(string connectionString, Dictionary<string, string> backupParams);

	/// <summary>
	/// Database restore.
	/// </summary>
	/// <param name="connectionString">Database connection string.</param>
	/// <param name="backupParams">Backup params (Database backup path).</param>
	/// <returns>True if restore was successful, otherwise false.</returns>
	public abstract bool Restore(string connectionString, Dictionary<string, string> backupParams);

	/// <summary>
	/// Protected constructor.
	/// </summary>
	/// <param name="connectionString">Connection string.</param>
	/// <param name="timeOut">Statement timeout.</param>
	protected BaseDbRepository(string connectionString, int? timeOut) {
		ConnectionString = connectionString;
		TimeOut = timeOut;
	}

	/// <summary>
	/// Get backup path from db backup params
	/// </summary>
	/// <param name="backupParams">Backup params (Database backup path, Frequency for MS sql).</param>
	/// <returns></returns>
	/// <exception cref="ArgumentException"></exception>
	protected static string GetBackupPath(Dictionary<string,string> backupParams) {
		ArgumentNullException.ThrowIfNull(backupParams, nameof(backupParams));

		if (!backupParams.TryGetValue("DbDirectory", out var backupPath) || string.IsNullOrWhiteSpace(backupPath)) {
			throw new ArgumentException("Backup parameter 'DbDirectory' is required and cannot be empty.", nameof(backupParams));
		}
		return backupPath;
	}

	/// <summary>
	/// Execute SQL query and return first column value as a string.
	/// </summary>
	/// <param name="script">SQL query.</param>
	/// <returns>First column value as a string.</returns>
	public object ExecuteScalarSql(string script)
	{
		return ExecuteScalarSql(ConnectionString, script, TimeOut);
	}

	/// <summary>
	/// Execute SQL script.
	/// </summary>
	/// <param name="script">SQL script.</param>
	/// <returns>True - if successful, otherwise - False.</returns>
	public bool ExecuteSql(string script)
	{
		return ExecuteSql(ConnectionString, script, TimeOut);
	}

	public DbDataReader ExecuteReader(string script)
	{
		return ExecuteReader(ConnectionString, script, TimeOut);
	}

	/// <summary>
	/// Get database connection timeout.
	/// </summary>
	/// <returns>Connection timeout.</returns>
	public string GetConnectionStringTimeout()
	{
		var csb = new DbConnectionStringBuilder {
			ConnectionString = ConnectionString
		};
		csb.TryGetValue(TimeoutKey, out var timeout);
		return timeout == null ? null : timeout.ToString();
	}

	/// <summary>
	/// Set database connection timeout.
	/// </summary>
	/// <param name="timeOut">Connection timeout.</param>
	/// <returns>Connection string with connection timeout.</returns>
	public string SetConnectionStringTimeout(string timeOut)
	{
		var csb = new DbConnectionStringBuilder {
			ConnectionString = ConnectionString,
			[TimeoutKey] = timeOut
		};
		return csb.ConnectionString;
	}

	/// <summary>
	/// Get value for specific sys setting by code.
	/// </summary>
	/// <param name="sysSettingCode">Sys setting code.</param>
	/// <returns>Sys setting value.</returns>
	public virtual string GetSysSettingValue(string sysSettingCode)
	{
		var query = String.Format(GetSysSettingValueQueryTemplate, sysSettingCode?.Replace("'", "''"));
		return ExecuteScalarSql(query)?.ToString() ?? String.Empty;
	}

	public virtual bool Backup(Dictionary<string, string> backupParams)
	{
		return Backup(ConnectionString, backupParams);
	}

	public virtual bool Restore(Dictionary<string, string> backupParams)
	{
		return Restore(ConnectionString, backupParams);
	}
}
