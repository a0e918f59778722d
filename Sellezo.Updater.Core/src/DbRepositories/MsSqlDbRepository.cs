/*
 * Runs SQL on SQL Server through an SMO ServerConnection for scalar and non-query calls, and
 * through a plain SqlConnection for readers. Each call opens its own connection and disposes it at
 * the end. When WriteOutput is on, server info messages, including PRINT output and backup
 * progress, go to the debug log. Backup and restore wrap the T-SQL in TRY/CATCH that selects
 * 'True' or 'False', so a failing statement comes back as false rather than an exception. Other
 * errors are rethrown as plain Exception with the inner message, except connection failures, which
 * keep their type.
 */
using Sellezo.Updater.Common;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Data.Common;

namespace Sellezo.Updater.DbRepositories;

public class MsSqlDbRepository : BaseDbRepository
{
	/// <summary>
	/// Percent step for WITH STATS, so progress is reported every 10 percent.
	/// </summary>
	protected const string DefaultBackupFrequency = "10";

	public override string TimeoutKey => "Connection Timeout";
	public override string ConnectionStringTemplate => "Data Source=#SQLServer#; " +
													   "Initial Catalog=#Database#; " +
													   "User ID=#UserName#; " +
													   "Password=#Password#;" +
													   "Connection Timeout=500; " +
													   "Max Pool Size=250; " +
													   "MultipleActiveResultSets=True; " +
													   "Pooling=True;" +
													   "Persist Security Info=True; " +
													   "Async=True";
	public MsSqlDbRepository(string connectionString, int? timeOut) : base(connectionString, timeOut)
	{
		// On by default, so server messages reach the debug log.
		WriteOutput = true;
	}

	private void LogInfoMessage(object sender, SqlInfoMessageEventArgs e) => Logger.WriteLineDebug(e.Message);

	/// <summary>
	/// Only the untrusted-certificate case gets extra log guidance; the caller rethrows every
	/// connection failure either way.
	/// </summary>
	private static void HandleConnectionFailureException(ConnectionFailureException ex)
	{
		string exceptionMessage = ex.InnerException?.Message ?? ex.Message;

		if (exceptionMessage.Contains("The certificate chain was issued by an authority that is not trusted."))
		{
			Logger.WriteLineError(exceptionMessage);
			Logger.WriteLineError("Add `;TrustServerCertificate=true` to the connection string");
			Logger.WriteLineError("Or add the certificate to the trusted root store.");
			Logger.WriteLineError("More information: https://learn.microsoft.com/en-us/troubleshoot/sql/database-engine/connect/certificate-chain-not-trusted");
		}
	}

	private static string GetDbName(string connectionString) =>
		new SqlConnectionStringBuilder(connectionString).InitialCatalog;

	/// <summary>
	/// Local time as a FILETIME tick count, so database "Main" gives "Main-&lt;ticks&gt;.bak" and
	/// each call gets a new name.
	/// </summary>
	private static string GetBackupFileName(string dbName) => $"{dbName}-{DateTime.Now.ToFileTime()}.bak";

	/// <summary>
	/// Falls back to "10" when Frequency is missing, blank or not an integer; a value that parses
	/// is kept as the original string.
	/// </summary>
	private static string GetBackupFrequency(Dictionary<string,string> backupParams)
	{
		if (!backupParams.TryGetValue("Frequency", out string? frequency) || string.IsNullOrWhiteSpace(frequency)
			|| !int.TryParse(frequency, out _))
		{
			frequency = DefaultBackupFrequency;
		}

		return frequency;
	}

	protected virtual void CreateBackupDirectory(string backupPath) => ExtendedFile.EnsureDirectoryExists(backupPath);

	public override object? ExecuteScalarSql(string connectionString, string script, int? timeOut = null)
	{
		try
		{
			using var connection = new SqlConnection(connectionString);
			var serverConnection = new ServerConnection(connection);
			var server = new Server(serverConnection);

			if (WriteOutput)
				serverConnection.InfoMessage += LogInfoMessage;

			// StatementTimeout is in seconds; null leaves the SMO default.
			if (timeOut != null)
				server.ConnectionContext.StatementTimeout = (int)timeOut;

			return server.ConnectionContext.ExecuteScalar(script);
		}
		catch (ConnectionFailureException ex)
		{
			HandleConnectionFailureException(ex);

			throw;
		}
		catch (Exception ex)
		{
			// The new Exception keeps only the first inner message and drops the original type and
			// stack trace.
			throw new Exception(ex.InnerException?.Message ?? ex.Message);
		}
	}

	public override bool ExecuteSql(string connectionString, string script, int? timeOut = null)
	{
		try
		{
			using var connection = new SqlConnection(connectionString);
			var serverConnection = new ServerConnection(connection);
			var server = new Server(serverConnection);

			if (WriteOutput)
				serverConnection.InfoMessage += LogInfoMessage;

			if (timeOut != null)
				server.ConnectionContext.StatementTimeout = (int)timeOut;

			// No rows are read; success is reported as true, and any failure surfaces as an
			// exception instead of false.
			server.ConnectionContext.ExecuteNonQuery(script);

			return true;
		}
		catch (ConnectionFailureException ex)
		{
			HandleConnectionFailureException(ex);

			throw;
		}
		catch (Exception ex)
		{
			throw new Exception(ex.InnerException?.Message ?? ex.Message);
		}
	}

	public override DbDataReader ExecuteReader(string connectionString, string script, int? timeOut = null)
	{
		try
		{
			return OpenReader(new SqlConnection(connectionString), script, timeOut);
		}
		catch (ConnectionFailureException ex)
		{
			HandleConnectionFailureException(ex);

			throw;
		}
		catch (Exception ex) when (ex is not SqlException)
		{
			throw new Exception(ex.InnerException?.Message ?? ex.Message);
		}
	}

	public override bool Backup(string connectionString, Dictionary<string,string> backupParams)
	{
		string backupPath = GetBackupPath(backupParams);
		string frequency = GetBackupFrequency(backupParams);
		// Parameters are validated before the directory is created, so bad input leaves the file
		// system untouched.
		CreateBackupDirectory(backupPath);
		
		// Backup database
		string dbName = GetDbName(connectionString);
		string backupName = GetBackupFileName(dbName);
		
		// Backup command with statistics
		string backupCommand =
			$"BACKUP DATABASE [{dbName.Replace("]", "]]")}] TO DISK='{Path.Combine(backupPath, backupName).Replace("'", "''")}' WITH STATS = {frequency};";

		// In CATCH the error text is printed, which reaches the log through the info handler when
		// WriteOutput is on, and then 'False' is selected.
		string query = $@"BEGIN TRY
							{backupCommand}
							SELECT 'True';
						END TRY
						BEGIN CATCH
							PRINT ERROR_MESSAGE();
							SELECT 'False';
						END CATCH";

		// Only a result that parses as true gives true; "False" or any other text gives false.
		return bool.TryParse(ExecuteScalarSql(connectionString, query)!.ToString(), out bool parseResult) && parseResult;
	}

	public override bool Restore(string connectionString, Dictionary<string,string> backupParams)
	{
		string backupPath = GetBackupPath(backupParams);

		// Restore database from the newest backup Backup wrote for it
		string dbName = GetDbName(connectionString);
		// The full path of that file, or null when there is none, which the server then rejects.
		var backupFile = new FileSystem().FindLatestFile(backupPath, dbName + "-*.bak");

		// REPLACE overwrites the existing database and RECOVERY brings it online; the result is
		// reported the same way as in Backup.
		string restoreCommand = $"RESTORE DATABASE [{dbName.Replace("]", "]]")}] FROM DISK = " +
							    $"'{backupFile?.Replace("'", "''")}' " +
							    "WITH REPLACE, RECOVERY";

		string query = $@"BEGIN TRY
							{restoreCommand}
							SELECT 'True';
						END TRY
						BEGIN CATCH
							PRINT ERROR_MESSAGE();
							SELECT 'False';
						END CATCH";

		return bool.TryParse(ExecuteScalarSql(connectionString, query)!.ToString(), out bool parseResult) && parseResult;
	}
}
