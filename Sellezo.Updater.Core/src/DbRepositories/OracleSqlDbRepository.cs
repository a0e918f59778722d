/*
 * Runs SQL against Oracle with Oracle.ManagedDataAccess and backs up or restores a schema by
 * starting the Data Pump tools expdp or impdp as separate processes. DataPumpWrapper orders the
 * work. It first creates an Oracle directory object pointing at the backup folder, using a
 * connection with the UserName and Password parameters. It then runs the tool and finally drops
 * the directory. Because the steps are joined with &&, the drop happens only after both earlier
 * steps return true. The exported schema is the UserID of the stored connection string, and the
 * tool's host and port are read from its Data Source descriptor.
 */
using Sellezo.Updater.Common;
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Sellezo.Updater.DbRepositories;

public class OracleSqlDbRepository : BaseDbRepository
{
	private static IProcessUtility? _processUtility;

	public static IProcessUtility ProcessUtility
	{
		// Created on first read unless one was set beforehand.
		get => _processUtility ??= new ProcessUtility();
		set => _processUtility = value;
	}

	public override string TimeoutKey => "Connection Timeout";

	public override string ConnectionStringTemplate =>
		"Data Source=(DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = #SQLServer#)(PORT = 1521))) (CONNECT_DATA = (SERVICE_NAME = BPMBUILD) (SERVER = DEDICATED)));User Id=#UserName#; Password=#Password#";

	public OracleSqlDbRepository(string connectionString, int? timeOut) : base(connectionString, timeOut)
	{
		WriteOutput = true;
	}

	private void LogInfoMessage(object sender, OracleInfoMessageEventArgs e) => Logger.WriteLineDebug(e.Message);

	/// <summary>
	/// The tool connects with the stored credentials as user/password@host:port/BPMBUILD. Export
	/// writes a dump named from the user id and the current time; import reads the newest such
	/// dump in the backup folder. Success means exit code 0.
	/// </summary>
	private bool DataPump(string directoryAlias, string operation, string backupPath)
	{
		// https://docs.oracle.com/en/database/oracle/oracle-database/23/sutil/datapump-export-utility.html#GUID-501A9908-BCC5-434C-8853-9A6096766B5E
		var builder = new OracleConnectionStringBuilder(ConnectionString);
		string dumpOptions = GetConnectionServerParam(builder);
		string backupName = operation == "impdp"
			? Path.GetFileName(new FileSystem().FindLatestFile(backupPath, builder.UserID + "-*.dmp"))
			: GetBackupFileName(builder.UserID);

		var psi = new ProcessStartInfo
		{
			FileName = operation,
			Arguments = $"{dumpOptions} SCHEMAS={builder.UserID} DIRECTORY=\"{directoryAlias}\" DUMPFILE={backupName} NOLOGFILE=YES",
			// Don't redirect standard output because this can cause the process to hang
			UseShellExecute = false,
			RedirectStandardOutput = false
		};

		ProcessResult pr = ProcessUtility.StartProcess(psi);

		return pr.ExitCode == 0;
	}

	private bool DataPumpWrapper(Dictionary<string, string> backupParams, string operation)
	{
		string backupPath = GetBackupPath(backupParams);
		// Missing DirectoryAlias, UserName or Password throws KeyNotFoundException; DbDirectory
		// has already been checked by GetBackupPath.
		string directoryAlias = backupParams["DirectoryAlias"];
		string defConnectionString = GetDefaultUserConnectionString(backupParams["UserName"], backupParams["Password"]);

		return CreateOracleDirectory(backupPath, directoryAlias, defConnectionString) &&
			   DataPump(directoryAlias, operation, backupPath) &&
			   DropOracleDirectory(directoryAlias, defConnectionString);
	}

	/// <summary>
	/// Copies the stored connection string and replaces only the user and password, so the data
	/// source and other options stay.
	/// </summary>
	private string GetDefaultUserConnectionString(string userName, string password) =>
		new OracleConnectionStringBuilder(ConnectionString)
		{
			UserID = userName,
			Password = password
		}.ConnectionString;

	private static string GetConnectionServerParam(OracleConnectionStringBuilder builder)
	{
		Dictionary<string, string> serverData = GetServerData(builder.DataSource);

		// HOST and PORT must both appear in the descriptor, or the lookup throws
		// KeyNotFoundException; the service name is always BPMBUILD.
		return $"{builder.UserID}/{builder.Password}@{serverData["HOST"]}:{serverData["PORT"]}/BPMBUILD";
	}

	private static string GetBackupFileName(string dbName) => $"{dbName}-{DateTime.Now.ToFileTime()}.dmp";

	private static Dictionary<string, string> GetServerData(string input)
	{
		// Matches text from after a '(' up to the nearest ')', so nested entries like "(HOST =
		// db1)" yield "HOST = db1", which splits into key "HOST" and value "db1" after trimming
		// spaces and '='. A repeated key makes ToDictionary throw.
		var regex = new Regex(@"(?<=\().*?(?=\))");

		System.Text.RegularExpressions.MatchCollection matches = regex.Matches(input);

		char[] trim = { ' ', '=' };

		return matches
			.OfType<Match>()
			.Select(m =>
			{
				string key = m.Value[..m.Value.IndexOf('=')].Trim(trim);
				string value = m.Value[m.Value.IndexOf('=')..^0].Trim(trim);

				return new KeyValuePair<string, string>(key, value);
			})
			.ToDictionary(vp => vp.Key, vp => vp.Value);
	}

	protected virtual bool CreateOracleDirectory(string backupPath, string directoryAlias, string defConnectionString)
	{
		ExtendedFile.EnsureDirectoryExists(backupPath);

		// Quotes in the path are doubled; the directory is created on disk first so the Oracle
		// directory object points at an existing folder.
		string createDirectoryCommand = $"CREATE OR REPLACE DIRECTORY {directoryAlias} AS '{backupPath.Replace("'", "''")}'";

		return ExecuteSql(defConnectionString, createDirectoryCommand);
	}

	protected virtual bool DropOracleDirectory(string directoryAlias, string defConnectionString)
	{
		string dropDirectoryCommand = $"DROP DIRECTORY {directoryAlias}";

		return ExecuteSql(defConnectionString, dropDirectoryCommand);
	}

	public override object? ExecuteScalarSql(string connectionString, string script, int? timeOut = null)
	{
		using var connection = new OracleConnection(connectionString);
		using OracleCommand command = connection.CreateCommand();

		// The connection is opened before InfoMessage is subscribed and before the command runs.
		connection.Open();

		if (WriteOutput)
			connection.InfoMessage += LogInfoMessage;

		command.CommandText = script;

		if (timeOut != null)
			command.CommandTimeout = (int)timeOut;

		// The value is converted to string, so callers get a string or null rather than a provider
		// type.
		return command.ExecuteScalar()?.ToString();
	}

	public override bool ExecuteSql(string connectionString, string script, int? timeOut = null)
	{
		// Errors propagate from ExecuteScalarSql with their original types; reaching the return
		// means success.
		ExecuteScalarSql(connectionString, script, timeOut);

		return true;
	}

	public override DbDataReader ExecuteReader(string connectionString, string script, int? timeOut = null)
	{
		try
		{
			return OpenReader(new OracleConnection(connectionString), script, timeOut);
		}
		catch (Exception ex)
		{
			// Unlike the scalar path, reader failures are rewrapped as plain Exception with the
			// inner message.
			throw new Exception(ex.InnerException?.Message ?? ex.Message);
		}
	}

	public override bool Backup(string connectionString, Dictionary<string,string> backupParams)
	{
		// The connectionString argument is not read; credentials and server come from the stored
		// ConnectionString and backupParams.
		return DataPumpWrapper(backupParams, "expdp");
	}

	public override bool Restore(string connectionString, Dictionary<string,string> backupParams)
	{
		return DataPumpWrapper(backupParams, "impdp");
	}
}
