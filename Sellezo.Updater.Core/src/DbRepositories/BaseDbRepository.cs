/*
 * Shared base for database repositories. It holds a connection string and an optional command
 * timeout, and maps the short Execute, Backup and Restore calls onto engine-specific overloads
 * that take the connection string explicitly. Derived classes supply execution, backup, restore
 * and the name of the connection-string timeout key. OpenReader hands ownership of the connection
 * to the reader it returns. Logger is static and shared by every repository.
 */
using System.Data.Common;

namespace Sellezo.Updater.DbRepositories;

public abstract class BaseDbRepository : IDbRepository
{
	/// <summary>
	/// Static, so setting it changes logging for every repository instance at once.
	/// </summary>
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
	public bool WriteOutput { get; set; }

	public abstract string TimeoutKey { get; }
	public abstract string ConnectionStringTemplate { get; }

	/// <summary>
	/// The setting code goes into {0} and must already have its quotes escaped, as
	/// GetSysSettingValue does; double-quoted identifiers keep the mixed-case table and column
	/// names exact.
	/// </summary>
	protected static string GetSysSettingValueQueryTemplate => @"select ssv.""TextValue""
from ""SysSettings"" ss
inner join ""SysSettingsValue"" ssv on ss.""Id"" = ssv.""SysSettingsId""
where ss.""Code"" = '{0}'";

	protected readonly string ConnectionString;
	/// <summary>
	/// Null leaves the command timeout at the provider default.
	/// </summary>
	protected readonly int? TimeOut;

	protected BaseDbRepository(string connectionString, int? timeOut)
	{
		ConnectionString = connectionString;
		TimeOut = timeOut;
	}

	/// <summary>
	/// Only DbDirectory is checked here: a null dictionary throws ArgumentNullException, and a
	/// missing or blank value throws ArgumentException.
	/// </summary>
	protected static string GetBackupPath(Dictionary<string,string> backupParams)
	{
		ArgumentNullException.ThrowIfNull(backupParams);

		if (!backupParams.TryGetValue("DbDirectory", out string? backupPath) || string.IsNullOrWhiteSpace(backupPath))
		{
			throw new ArgumentException("Backup parameter 'DbDirectory' is required and cannot be empty.", nameof(backupParams));
		}

		return backupPath;
	}

	/// <summary>
	/// On success the connection belongs to the reader, and CommandBehavior.CloseConnection closes
	/// it when the reader is closed, so callers must dispose the reader. If anything fails before
	/// that, the connection is disposed here and the exception is rethrown unchanged.
	/// </summary>
	protected static DbDataReader OpenReader(DbConnection connection, string script, int? timeOut)
	{
		try
		{
			connection.Open();
			DbCommand command = connection.CreateCommand();
			command.CommandText = script;

			if (timeOut.HasValue)
			{
				command.CommandTimeout = timeOut.Value;
			}

			return command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
		}
		catch
		{
			connection.Dispose();
			throw;
		}
	}

	public abstract object? ExecuteScalarSql(string connectionString, string script, int? timeOut = null);
	public object? ExecuteScalarSql(string script) => ExecuteScalarSql(ConnectionString, script, TimeOut);

	public abstract bool ExecuteSql(string connectionString, string script, int? timeOut = null);
	public bool ExecuteSql(string script) => ExecuteSql(ConnectionString, script, TimeOut);

	public abstract DbDataReader ExecuteReader(string connectionString, string script, int? timeOut = null);
	public DbDataReader ExecuteReader(string script) => ExecuteReader(ConnectionString, script, TimeOut);

	public string? GetConnectionStringTimeout()
	{
		DbConnectionStringBuilder connectionStringBuilder = new() { ConnectionString = ConnectionString };
		// The lookup is case-insensitive, and a missing key leaves timeout null, so the method
		// returns null.
		connectionStringBuilder.TryGetValue(TimeoutKey, out object? timeout);

		return timeout?.ToString();
	}

	/// <summary>
	/// Returns a new string with the key added or replaced; the stored ConnectionString is readonly
	/// and stays unchanged.
	/// </summary>
	public string SetConnectionStringTimeout(string timeOut)
	{
		var connectionStringBuilder = new DbConnectionStringBuilder
		{
			ConnectionString = ConnectionString,
			[TimeoutKey] = timeOut
		};

		return connectionStringBuilder.ConnectionString;
	}

	public virtual string GetSysSettingValue(string sysSettingCode)
	{
		// Single quotes are doubled, so the code a'b becomes 'a''b' in the literal; a missing row
		// or a NULL value yields an empty string.
		string query = string.Format(GetSysSettingValueQueryTemplate, sysSettingCode?.Replace("'", "''"));
		string? result = ExecuteScalarSql(query)?.ToString();

		return result ?? string.Empty;
	}

	public virtual bool Backup(Dictionary<string,string> backupParams) => Backup(ConnectionString, backupParams);

	public virtual bool Restore(Dictionary<string,string> backupParams) => Restore(ConnectionString, backupParams);

	public abstract bool Backup(string connectionString, Dictionary<string,string> backupParams);

	public abstract bool Restore(string connectionString, Dictionary<string,string> backupParams);
}
