/*
 * Runs SQL against PostgreSQL through Npgsql and backs up or restores a whole database by starting
 * the pg_dump and pg_restore tools. Backup writes one timestamped custom-format file per run into
 * the configured backup directory. Restore later picks the newest file for the same database name
 * from that directory and restores it with the clean and if-exists options. Both methods build
 * process arguments from the parsed connection string and pass the password through PGPASSWORD.
 * They judge the outcome from the ProcessResult returned by the shared ProcessUtility and check
 * files through the shared FileSystem.
 */
namespace Sellezo.Updater.DbRepositories
{
	using System;
	using System.Collections.Generic;
	using System.Data.Common;
	using System.IO;
	using Sellezo.Updater.Common;
	using Npgsql;

	public class PostgreSqlDbRepository : BaseDbRepository
	{
		/// <summary>
		/// GetBackupSearchPattern repeats this extension literally, so changing one without the
		/// other makes Restore find no files.
		/// </summary>
		private const string BackupFileExtension = ".backup";

		/// <summary>
		/// Static, so one instance is shared by every repository; the properties below create the
		/// default lazily on first read, and assigning a value replaces it for all instances.
		/// </summary>
		private static IProcessUtility _processUtility;
		private static IFileSystem _fileSystem;

		public PostgreSqlDbRepository(string connectionString, int? timeOut) : base(connectionString, timeOut)
		{
			// Makes ExecuteScalarSql subscribe LogInfoMessage, so server notifications received on
			// its connection are logged at debug level.
			WriteOutput = true;
		}

		/// <summary>
		/// Matches the Timeout key that ConnectionStringTemplate sets.
		/// </summary>
		public override string TimeoutKey => "Timeout";

		private void LogInfoMessage(object sender, NpgsqlNotificationEventArgs e) => Logger.WriteLineDebug(e.Channel + " " + e.Payload);

		/// <inheritdoc />
		public override string ConnectionStringTemplate =>
			"Server=#PostgreSQLServer#; Port=#PostgreSQLPort#; Database=#PostgreSQLDatabase#; User ID=#PostgreSQLUser#; Password=#PostgreSQLPassword#;Timeout=500; CommandTimeout=400; MaxPoolSize=1024";

		public static IProcessUtility ProcessUtility
		{
			get => _processUtility ??= new ProcessUtility();
			set => _processUtility = value;
		}

		public static IFileSystem FileSystem
		{
			get => _fileSystem ??= new FileSystem();
			set => _fileSystem = value;
		}

		/// <summary>
		/// Example: database app and a file time of 133500000000000000 give
		/// app-133500000000000000.backup; the number is the local time converted to a UTC file
		/// time, so later runs get larger numbers.
		/// </summary>
		private static string GetBackupFileName(string dbName) => $"{dbName}-{DateTime.Now.ToFileTime()}{BackupFileExtension}";

		/// <summary>
		/// Matches every name GetBackupFileName produces for this database, such as
		/// app-133500000000000000.backup.
		/// </summary>
		private static string GetBackupSearchPattern(string dbName) => dbName + "-*.backup";

		/// <summary>
		/// Returns an empty string when the key is missing or blank, so the PGOPTIONS variable is
		/// always assigned for both tools.
		/// </summary>
		private static string GetBackupOptions(Dictionary<string, string> backupParams) =>
			backupParams.TryGetValue("PGOPTIONS", out string options) && !string.IsNullOrWhiteSpace(options) ? options : string.Empty;

		/// <summary>
		/// Logs stderr as a warning whatever the exit code; the callers decide success separately.
		/// </summary>
		private static void LogProcessError(string processName, ProcessResult result)
		{
			if (!string.IsNullOrWhiteSpace(result.StandardError))
			{
				Logger.WriteLineWarning(processName + " stderr: " + result.StandardError);
			}
		}

		/// <summary>
		/// Virtual so a subclass can change how the directory is prepared before pg_dump writes
		/// into it.
		/// </summary>
		protected virtual void CreateBackupDirectory(string backupPath) => ExtendedFile.EnsureDirectoryExists(backupPath);

		/// <summary>
		///     Execute Sql script and return its results
		/// </summary>
		/// <param name="connectionString">Connection string to database</param>
		/// <param name="script">Script to execute</param>
		/// <param name="timeOut">Sql command execute timeout</param>
		/// <returns>First query result or null</returns>
		public override object ExecuteScalarSql(string connectionString, string script, int? timeOut = null)
		{
			// The connection and command are disposed when the method returns, so each call opens
			// its own connection.
			using var connection = new NpgsqlConnection(connectionString);
			using NpgsqlCommand command = connection.CreateCommand();
			connection.Open();
			if (WriteOutput)
			{
				connection.Notification += LogInfoMessage;
			}

			command.CommandText = script;
			// Without a value the command keeps the CommandTimeout taken from the connection
			// string.
			if (timeOut.HasValue)
			{
				command.CommandTimeout = timeOut.Value;
			}

			// No rows gives null; a SQL NULL in the first column arrives as DBNull, whose string
			// form is empty, so the caller sees an empty string in that case.
			return command.ExecuteScalar()?.ToString();
		}

		/// <summary>
		///     Execute Sql script
		/// </summary>
		/// <param name="connectionString">Connection string to database</param>
		/// <param name="script">Script to execute</param>
		/// <returns>True if script execute successfully</returns>
		public override bool ExecuteSql(string connectionString, string script, int? timeOut = null)
		{
			// Failures surface as exceptions from ExecuteScalarSql, so true only means the script
			// ran without throwing.
			ExecuteScalarSql(connectionString, script, timeOut);
			return true;
		}

		public override DbDataReader ExecuteReader(string connectionString, string script, int? timeOut = null)
		{
			try
			{
				return OpenReader(new NpgsqlConnection(connectionString), script, timeOut);
			}
			catch (Exception ex)
			{
				// Callers get a plain Exception carrying the inner exception's message when there
				// is one, otherwise the caught message.
				throw new Exception(ex.InnerException?.Message ?? ex.Message);
			}
		}

		public override bool Backup(string connectionString, Dictionary<string, string> backupParams)
		{
			string backupPath = GetBackupPath(backupParams);
			CreateBackupDirectory(backupPath);

			// Host, port, user, password and database name all come from this parsed connection
			// string, not from backupParams.
			var connectionBuilder = new NpgsqlConnectionStringBuilder(connectionString);
			string dbName = connectionBuilder.Database;
			string backupFilePath = Path.Combine(backupPath, GetBackupFileName(dbName));

			var pgDumpInfo = new System.Diagnostics.ProcessStartInfo
			{
				FileName = "pg_dump",
				UseShellExecute = false,
				RedirectStandardOutput = false,
				RedirectStandardError = true
			};

			// ArgumentList passes each value as a single argument, so a host or user name
			// containing spaces needs no quoting.
			pgDumpInfo.ArgumentList.Add("--host");
			pgDumpInfo.ArgumentList.Add(connectionBuilder.Host);
			pgDumpInfo.ArgumentList.Add("--port");
			pgDumpInfo.ArgumentList.Add(connectionBuilder.Port.ToString());
			pgDumpInfo.ArgumentList.Add("--username");
			pgDumpInfo.ArgumentList.Add(connectionBuilder.Username);

			// setting up the password in the env PGPASSWORD variable
			// (its safer way besides its usage through a command line due to the command line could be visible for some utilities like ps)
			// https://github.com/MicrosoftDocs/azure-docs/issues/82118
			pgDumpInfo.EnvironmentVariables["PGPASSWORD"] = connectionBuilder.Password;

			// custom parameters of pg_dump
			pgDumpInfo.EnvironmentVariables["PGOPTIONS"] = GetBackupOptions(backupParams);

			pgDumpInfo.ArgumentList.Add("--format");
			pgDumpInfo.ArgumentList.Add("c");        // custom output format for detailed control over the backup operation, pg_restore might partially restore the data
			pgDumpInfo.ArgumentList.Add("--blobs");  // include large objects
			pgDumpInfo.ArgumentList.Add("-c");       // include into backup a clean command for sql objects resellezon
			// path to the target backup data file
			pgDumpInfo.ArgumentList.Add("-f");
			pgDumpInfo.ArgumentList.Add(backupFilePath);

			// The database name goes last, as pg_dump's positional argument.
			pgDumpInfo.ArgumentList.Add(connectionBuilder.Database);

			Logger.WriteLineInfo("Running pg_dump to '" + backupFilePath + "'");
			ProcessResult result = ProcessUtility.StartProcess(pgDumpInfo);

			LogProcessError("pg_dump", result);

			// Treat a missing or empty output as failure so the update does not proceed without a usable backup.
			if (result.ExitCode != 0)
			{
				Logger.WriteLineError($"pg_dump exited with code {result.ExitCode}");
				return false;
			}

			if (!FileSystem.FileExists(backupFilePath))
			{
				Logger.WriteLineError("pg_dump exited with code 0 but backup file is missing: '" + backupFilePath + "'");
				return false;
			}

			// Read only after the existence check, since FileInfo.Length throws for a missing
			// file.
			long backupSize = FileSystem.GetFileSize(backupFilePath);
			if (backupSize == 0)
			{
				Logger.WriteLineError("pg_dump produced an empty backup file: '" + backupFilePath + "'");
				return false;
			}

			Logger.WriteLineInfo($"Backup file created: '{backupFilePath}' ({backupSize} bytes)");
			return true;
		}

		public override bool Restore(string connectionString, Dictionary<string, string> backupParams)
		{
			// Nothing is created here; a missing directory is a failure, unlike Backup, which
			// creates it.
			string backupPath = GetBackupPath(backupParams);
			var connectionBuilder = new NpgsqlConnectionStringBuilder(connectionString);

			if (!FileSystem.DirectoryExists(backupPath))
			{
				Logger.WriteLineError("Backup directory does not exist: '" + backupPath + "'");
				return false;
			}

			string backupFilePattern = GetBackupSearchPattern(connectionBuilder.Database);
			// FindLatestFile sorts by name descending, so the highest file time wins when the
			// numbers have the same digit count; null means no file matched.
			string backupFilePath = FileSystem.FindLatestFile(backupPath, backupFilePattern);
			if (string.IsNullOrEmpty(backupFilePath))
			{
				Logger.WriteLineError($"No backup file found in '{backupPath}' matching '{backupFilePattern}'");
				return false;
			}

			Logger.WriteLineInfo("Selected backup file for restore: '" + backupFilePath + "'");

			// --clean with --if-exists drops existing objects before recreating them without
			// failing on absent ones; --dbname targets the database from the connection string,
			// which pg_restore connects to, so it must already exist.
			var pgRestoreInfo = new System.Diagnostics.ProcessStartInfo
			{
				FileName = "pg_restore",
				UseShellExecute = false,
				RedirectStandardOutput = false,
				RedirectStandardError = true,
				ArgumentList =
				{
					"--host",
					connectionBuilder.Host,
					"--port",
					connectionBuilder.Port.ToString(),
					"--dbname",
					connectionBuilder.Database,
					"--username",
					connectionBuilder.Username,
					"--clean",
					"--if-exists",
					backupFilePath
				}
			};

			// setting up the password in the PGPASSWORD variable
			// (its safer way besides its usage through a command line due to the command line could be visible for some utilities like ps);
			// https://github.com/MicrosoftDocs/azure-docs/issues/82118
			pgRestoreInfo.EnvironmentVariables["PGPASSWORD"] = connectionBuilder.Password;

			// custom parameters of pg_restore
			pgRestoreInfo.EnvironmentVariables["PGOPTIONS"] = GetBackupOptions(backupParams);

			Logger.WriteLineInfo("Running pg_restore from '" + backupFilePath + "'");
			ProcessResult result = ProcessUtility.StartProcess(pgRestoreInfo);

			LogProcessError("pg_restore", result);

			// for pg_restore, the non-zero code - is an "Unrecoverable error"
			// to disregard the minor issues, you should specify the "--if-exists" parameter
			if (result.ExitCode != 0)
			{
				Logger.WriteLineError($"pg_restore exited with code {result.ExitCode}"); // manual restore is required
				return false;
			}

			// Warnings on stderr with a zero exit code still count as success here, unlike
			// ProcessResult.Success.
			return true;
		}
	}
}
