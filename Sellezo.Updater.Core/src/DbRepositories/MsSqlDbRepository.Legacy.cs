/*
 * Runs SQL Server scripts and backup or restore commands for the updater through SqlClient and SMO
 * connections. Scalar and non-query calls open a fresh connection per call, forward server info
 * messages to the debug log when WriteOutput is set, and collapse most failures into a plain
 * Exception carrying one message. Backup and Restore build a T-SQL script wrapped in TRY/CATCH and
 * read its 'True' or 'False' result through ExecuteScalarSql.
 */
using Sellezo.Updater;

using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

namespace Sellezo.Updater.DbRepositories;

public class MsSqlDbRepository : BaseDbRepository
{
	/// <summary>
	/// Used as the STATS percentage whenever the Frequency parameter is missing, blank or not an
	/// integer.
	/// </summary>
	protected const string DefaultBackupFrequency = "10";

	/// <summary>
	/// The base class reads and writes this key in GetConnectionStringTimeout and
	/// SetConnectionStringTimeout.
	/// </summary>
	public override string TimeoutKey => "Connection Timeout";
	public override string ConnectionStringTemplate =>
		"Data Source=#SQLServer#; Initial Catalog=#Database#; User ID=#UserName#; Password=#Password#;Connection Timeout=500; Max Pool Size=250; MultipleActiveResultSets=True; Pooling=True;Persist Security Info=True; Async=True";

	public MsSqlDbRepository(string connectionString, int? timeOut) : base(connectionString, timeOut)
	{
		// Makes both ExecuteScalarSql and ExecuteSql subscribe LogInfoMessage, so PRINT output
		// such as the backup CATCH message reaches the debug log.
		WriteOutput = true;
	}

	void LogInfoMessage(object sender, SqlInfoMessageEventArgs e)
	{
		Logger.WriteLineDebug(e.Message);
	}

	static void HandleConnectionFailureException(ConnectionFailureException ex)
	{
		// Uses only one level of inner exception; deeper causes are not searched.
		var msg = ex.InnerException?.Message ?? ex.Message;
		// Only the untrusted certificate chain case gets extra advice; any other connection
		// failure is left to the caller's rethrow.
		if (msg.Contains("The certificate chain was issued by an authority that is not trusted."))
		{
			Logger.WriteLineError(msg);
			Logger.WriteLineError("Add `;TrustServerCertificate=true` to the connection string");
			Logger.WriteLineError("Or add the certificate to the trusted root store.");
			Logger.WriteLineError("More information: https://learn.microsoft.com/en-us/troubleshoot/sql/database-engine/connect/certificate-chain-not-trusted");
		}
	}

	/// <summary>
	/// Get db name from connection string.
	/// </summary>
	/// <param name="connectionString">Connection string.</param>
	/// <returns>DB name.</returns>
	static string GetDbName(string connectionString) {
		var builder = new SqlConnectionStringBuilder(connectionString);
		return builder.InitialCatalog;
	}

	/// <summary>
	/// Get db backup file name.
	/// </summary>
	/// <param name="dbName">DB name.</param>
	/// <returns>Db backup file name.</returns>
	static string GetBackupFileName(string dbName) {
		// ToFileTime yields a long of digits only, so the name is usable on disk; for database
		// "Shop" it gives "Shop-<digits>.bak".
		return $"{dbName}-{DateTime.Now.ToFileTime()}.bak";
	}

	static string GetBackupFrequency(Dictionary<string,string> backupParams) {
		// Parsing guarantees a numeric value before it is spliced into the script: missing or
		// "abc" gives "10", while "25" stays "25".
		if (!backupParams.TryGetValue("Frequency", out var Frequency) || string.IsNullOrWhiteSpace(Frequency) || !int.TryParse(Frequency, out _)) {
			Frequency = DefaultBackupFrequency;
		}
		return Frequency;
	}

	/// <summary>
	/// Create backup directory
	/// </summary>
	/// <param name="backupPath"></param>
	protected virtual void CreateBackupDirectory(string backupPath)
	{
		// Virtual so subclasses can replace how the directory is created.
		ExtendedFile.EnsureDirectoryExists(backupPath);
	}

	/// <summary>
	/// Execute SQL
	/// </summary>
	/// <param name="script">Sql script</param>
	/// <returns>Result of execution</returns>
	public override object ExecuteScalarSql(string connectionString, string script, int? timeOut = null)
	{
		try
		{
			using var connection = new SqlConnection(connectionString);
			var serverConnection = new ServerConnection(connection);
			var server = new Server(serverConnection);
			if (WriteOutput)
			{
				serverConnection.InfoMessage += LogInfoMessage;
			}

			if (timeOut.HasValue)
			{
				// StatementTimeout is in seconds; without a value the SMO default stays in effect.
				server.ConnectionContext.StatementTimeout = timeOut.Value;
			}

			return server.ConnectionContext.ExecuteScalar(script);
		}
		catch (ConnectionFailureException ex) {
			// Logs advice, then the bare throw keeps the original exception type and stack for
			// callers.
			HandleConnectionFailureException(ex);
			throw;
		}
		catch (Exception ex)
		{
			// Any other failure loses its type and stack trace and becomes a generic Exception
			// holding one message.
			throw new Exception(ex.InnerException?.Message ?? ex.Message);
		}
	}

	/// <summary>
	/// Execute SQL
	/// </summary>
	/// <param name="script">Sql script</param>
	/// <returns>Result of execution</returns>
	public override bool ExecuteSql(string connectionString, string script, int? timeOut = null)
	{
		try
		{
			using var connection = new SqlConnection(connectionString);
			var serverConnection = new ServerConnection(connection);
			var server = new Server(serverConnection);
			if (WriteOutput)
			{
				serverConnection.InfoMessage += LogInfoMessage;
			}

			if (timeOut.HasValue)
			{
				server.ConnectionContext.StatementTimeout = timeOut.Value;
			}

			server.ConnectionContext.ExecuteNonQuery(script);
			// Reached only when nothing threw, so failures surface as exceptions, never as false.
			return true;
		}
		catch (ConnectionFailureException ex) {
			HandleConnectionFailureException(ex);
			throw;
		}
		catch (Exception ex)
		{
			throw new Exception(ex.InnerException?.Message ?? ex.Message);
		}
	}

	/// <summary>
	/// Execute SQL
	/// </summary>
	/// <param name="script">Sql script</param>
	/// <returns>Result of execution</returns>
	public override DbDataReader ExecuteReader(string connectionString, string script, int? timeOut = null)
	{
		SqlConnection conn = null;
		try
		{
			conn = new SqlConnection(connectionString);
			// The connection is not disposed here because the returned reader owns it through
			// CloseConnection; the caller must dispose the reader to release it.
			conn.Open();
			SqlCommand cmd = conn.CreateCommand();
			cmd.CommandText = script;
			if (timeOut.HasValue)
			{
				cmd.CommandTimeout = timeOut.Value;
			}
			return cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
		}
		catch (ConnectionFailureException ex) {
			conn?.Dispose();
			HandleConnectionFailureException(ex);
			throw;
		}
		catch (Exception e)
		{
			// Disposes the connection on failure, since no reader exists to close it.
			conn?.Dispose();
			throw new Exception(e.InnerException?.Message ?? e.Message);
		}
	}

	/// <summary>
	/// Database backup.
	/// </summary>
	/// <param name="connectionString">Database connection string.</param>
	/// <param name="backupParams">Backup params (Database backup path, Frequency for MsSQL).</param>
	/// <returns>True if backup was successful, otherwise false.</returns>
	public override bool Backup(string connectionString, Dictionary<string, string> backupParams) {

		// Reading parameters first means a missing DbDirectory throws ArgumentException before any
		// directory or database work happens.
		var backupPath = GetBackupPath(backupParams);
		var frequency = GetBackupFrequency(backupParams);
		CreateBackupDirectory(backupPath);
		var dbName = GetDbName(connectionString);
		var backupFileName = Path.Combine(backupPath, GetBackupFileName(dbName));
		// Doubling ] and ' keeps the database name and path inside their bracket and quote
		// delimiters.
		var backupScript = $@"BACKUP DATABASE [{dbName.Replace("]", "]]")}] TO DISK='{backupFileName.Replace("'", "''")}' WITH STATS = {frequency};";
		// The CATCH branch prints the error, which reaches the log when WriteOutput is set, and
		// selects 'False' instead of raising.
		var script = $@"BEGIN TRY
							{backupScript}
							SELECT 'True';
						END TRY
						BEGIN CATCH
							PRINT ERROR_MESSAGE();
							SELECT 'False';
						END CATCH";
		var result = ExecuteScalarSql(connectionString, script);
		// Only the string 'True' parses to true; 'False' or any other text yields false.
		var isbBackupSuccessful = bool.TryParse(result.ToString(), out var res) && res;
		return isbBackupSuccessful;
	}

	/// <summary>
	/// Database restore.
	/// </summary>
	/// <param name="connectionString">Database connection string.</param>
	/// <param name="backupParams">Backup params (Database backup path).</param>
	/// <returns>True if restore was successful, otherwise false.</returns>
	public override bool Restore(string connectionString, Dictionary<string, string> backupParams) {
		var backupPath = GetBackupPath(backupParams);
		var dbName = GetDbName(connectionString);
		var backupFileName = Path.Combine(backupPath, GetBackupFileName(dbName));
		// REPLACE lets the restore overwrite the existing database, and RECOVERY leaves it online
		// afterwards.
		var backupScript = $@"RESTORE DATABASE [{dbName.Replace("]", "]]")}] FROM DISK = '{backupFileName.Replace("'", "''")}' WITH REPLACE, RECOVERY";
		var script = $@"BEGIN TRY
							{backupScript}
							SELECT 'True';
						END TRY
						BEGIN CATCH
							PRINT ERROR_MESSAGE();
							SELECT 'False';
						END CATCH";
		var result = ExecuteScalarSql(connectionString, script);
		var isbBackupSuccessful = bool.TryParse(result.ToString(), out var res) && res;
		return isbBackupSuccessful;
	}
}
