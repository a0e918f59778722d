using Sellezo.Updater.Common;

using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sellezo.Updater.DbRepositories;

public class OracleSqlDbRepository : BaseDbRepository
{
	public override string TimeoutKey => "Connection Timeout";
	public override string ConnectionStringTemplate =>
		"Data Source=(DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = #SQLServer#)(PORT = 1521))) (CONNECT_DATA = (SERVICE_NAME = BPMBUILD) (SERVER = DEDICATED)));User Id=#UserName#; Password=#Password#";

	static IProcessUtility _processUtility;
	public static IProcessUtility ProcessUtility { get => _processUtility ??= new ProcessUtility(); set => _processUtility = value; }

	public OracleSqlDbRepository(string connectionString, int? timeOut) : base(connectionString, timeOut)
	{
		WriteOutput = true;
	}

	void LogInfoMessage(object sender, OracleInfoMessageEventArgs e)
	{
		Logger.WriteLineDebug(e.Message);
	}

	/// <summary>
	/// Data pump Oracle tool.
	/// </summary>
	/// <param name="directoryAlias">Oracle directory alias name.</param>
	/// <param name="operation">Data pump operation (expdp, impdp).</param>
	/// <returns>True if operation was successful, otherwise false.</returns>
	bool DataPump(string directoryAlias, string operation)
	{
		var connectionString = new OracleConnectionStringBuilder(ConnectionString);
		var hostName = GetConnectionServerParam(connectionString);
		var backupFileName = GetBackupFileName(connectionString.UserID);
		var pro = new ProcessStartInfo {
			FileName = operation,
			Arguments = $"{hostName} SCHEMAS={connectionString.UserID} DIRECTORY=\"{directoryAlias}\" DUMPFILE={backupFileName} NOLOGFILE=YES",
			UseShellExecute = false,
			RedirectStandardOutput = false,
		};
		var processResult = ProcessUtility.StartProcess(pro);
		return processResult.ExitCode == 0;
	}

	bool DataPumpWrapper(Dictionary<string,string> backupParams, string operation) {
		var backupPath = GetBackupPath(backupParams);
		var directoryAlias = backupParams["DirectoryAlias"];
		var defaultUserConnectionString = GetDefaultUserConnectionString(backupParams["UserName"], backupParams["Password"]);

		return CreateOracleDirectory(backupPath, directoryAlias, defaultUserConnectionString) &&
			DataPump(directoryAlias, operation) &&
			DropOracleDirectory(directoryAlias, defaultUserConnectionString);

	}

	/// <summary>
	/// Get connection string to default user.
	/// </summary>
	/// <returns>Connection string to default user.</returns>
	string GetDefaultUserConnectionString(string userName, string password)
	{
		var connectionString = new OracleConnectionStringBuilder(ConnectionString) {
			UserID = userName,
			Password = password
		};
		return connectionString.ConnectionString;
	}

	/// <summary>
	/// Get data pump connection server param.
	/// </summary>
	/// <param name="builder">Oracle connection string builder.</param>
	/// <returns>Data pump connection server param.</returns>
	static string GetConnectionServerParam(OracleConnectionStringBuilder builder)
	{
		var serverData = GetServerData(builder.DataSource);
		var userId = builder.UserID;
		var password = builder.Password;
		return $"{userId}/{password}@{serverData["HOST"]}:{serverData["PORT"]}/BPMBUILD";
	}

	/// <summary>
	/// Get backup file name.
	/// </summary>
	/// <param name="dbName">DB name.</param>
	/// <returns>Backup file name.</returns>
	static string GetBackupFileName(string dbName)
	{
		return $"{dbName}-{DateTime.Now.ToFileTime()}.dmp";
	}

	/// <summary>
	/// Get parameters value from string of vales in parethesis in key=value format.
	/// </summary>
	/// <param name="input">String of vales in parethesis in key=value format.</param>
	/// <returns>Dictionary values.</returns>
	static Dictionary<string, string> GetServerData(string input) {
		var regex = new Regex("(?<=\\().*?(?=\\))");
		var matches = regex.Matches(input);

		var trimChars = new[] {' ', '='};

		return matches.Cast<Match>()
			.Select(m => {
				var key = m.Value.Substring(0, m.Value.IndexOf('=')).Trim(trimChars);
				var value = m.Value.Substring(key.Length, m.Value.Length - key.Length).Trim(trimChars);
				return new KeyValuePair<string, string>(key, value);
			})
			.ToDictionary(
				vp => vp.Key,
				vp => vp.Value
			);
	}

	/// <summary>
	/// Create Oracle Directory.
	/// </summary>
	/// <param name="backupPath">Backup path.</param>
	/// <param name="directoryAlias">Oracle directory alias name.</param>
	/// <param name="defConnectionString">Connection string to default user.</param>
	/// <returns>True if operation was successful otherwise False.</returns>
	protected virtual bool CreateOracleDirectory(string backupPath, string directoryAlias, string defConnectionString) {
		ExtendedFile.EnsureDirectoryExists(backupPath);
		var createDirectoryQuery = $@"CREATE OR REPLACE DIRECTORY {directoryAlias} AS '{backupPath.Replace("'", "''")}'";
		return ExecuteSql(defConnectionString, createDirectoryQuery);
	}

	/// <summary>
	/// Drop Oracle Directory.
	/// </summary>
	/// <param name="directoryAlias">Oracle directory alias name.</param>
	/// <param name="defConnectionString">Connection string to default user.</param>
	/// <returns>True if operation was successful otherwise False.</returns>
	protected virtual bool DropOracleDirectory(string directoryAlias, string defConnectionString) {
		var createDirectoryQuery = $@"DROP DIRECTORY {directoryAlias}";
		return ExecuteSql(defConnectionString, createDirectoryQuery);
	}

	/// <summary>
	/// Execute SQL
	/// </summary>
	/// <param name="script">Sql script</param>
	/// <returns>Result of execution</returns>
	public override object ExecuteScalarSql(string connectionString, string script, int? timeOut = null)
	{
		using var connection = new OracleConnection(connectionString);
		using var command = connection.CreateCommand();
		connection.Open();

		if (WriteOutput) {
			connection.InfoMessage += LogInfoMessage;
		}

		command.CommandText = script;
		if (timeOut.HasValue)
		{
			command.CommandTimeout = timeOut.Value;
		}

		var result = command.ExecuteScalar();
		var resultStr = result?.ToString();

		return resultStr;
	}

	/// <summary>
	/// Execute SQL
	/// </summary>
	/// <param name="script">Sql script</param>
	/// <returns>Result of execution</returns>
	public override bool ExecuteSql(string connectionString, string script, int? timeOut = null)
	{
		ExecuteScalarSql(connectionString, script, timeOut);
		return true;
	}

	/// <summary>
	/// Execute SQL
	/// </summary>
	/// <param name="script">Sql script</param>
	/// <returns>Result of execution</returns>
	public override DbDataReader ExecuteReader(string connectionString, string script, int? timeOut = null)
	{
		OracleConnection conn = null;
		try
		{
			conn = new OracleConnection(connectionString);
			conn.Open();
			OracleCommand cmd = conn.CreateCommand();
			cmd.CommandText = script;
			if (timeOut.HasValue)
			{
				cmd.CommandTimeout = timeOut.Value;
			}
			return cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
		}
		catch (Exception e)
		{
			conn?.Dispose();
			throw new Exception(e.InnerException?.Message ?? e.Message);
		}
	}

	public override bool Backup(string connectionString, Dictionary<string, string> backupParams) {
		return DataPumpWrapper(backupParams, "expdp");
	}

	public override bool Restore(string connectionString, Dictionary<string, string> backupParams) {
		return DataPumpWrapper(backupParams, "impdp");
	}
}
