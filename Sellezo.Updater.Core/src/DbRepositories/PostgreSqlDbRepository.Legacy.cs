/*
 * Runs SQL against PostgreSQL through Npgsql, and backs up or restores a database with pg_dump and
 * pg_restore. Each SQL call opens its own connection. ExecuteSql goes through ExecuteScalarSql,
 * and ExecuteReader hands its connection over to the returned reader. Backup writes a timestamped
 * archive into the directory from GetBackupPath. Restore searches the same directory for that
 * database's newest archive. The process runner and file system live in static properties shared
 * by every instance, and can be replaced through their setters.
 */
namespace Sellezo.Updater.DbRepositories
{
	using Common;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using Npgsql;

	public class PostgreSqlDbRepository : BaseDbRepository
	{
		private const string BackupFileExtension = ".backup";

		/// <summary>
		/// Being static, a value set here replaces the runner or file system for every repository
		/// in the process, not just one instance.
		/// </summary>
		private static IProcessUtility _processUtility;
		private static IFileSystem _fileSystem;

		public override string TimeoutKey
		{
			get => "Timeout";
		}

		public override string ConnectionStringTemplate
		{
			get => "Server=#PostgreSQLServer#; Port=#PostgreSQLPort#; Database=#PostgreSQLDatabase#; User ID=#PostgreSQLUser#; Password=#PostgreSQLPassword#;Timeout=500; CommandTimeout=400; MaxPoolSize=1024";
		}

		/// <summary>
		/// Process utility.
		/// </summary>
		public static IProcessUtility ProcessUtility
		{
			get
			{
				// The default is created on the first get, and assigning null makes the next get
				// create a fresh default.
				return _processUtility ?? (_processUtility = new ProcessUtility());
			}
			set
			{
				_processUtility = value;
			}
		}

		/// <summary>
		/// File operations abstraction.
		/// </summary>
		public static IFileSystem FileSystem
		{
			get
			{
				return _fileSystem ?? (_fileSystem = new FileSystem());
			}
			set
			{
				_fileSystem = value;
			}
		}

		public PostgreSqlDbRepository(string connectionString, int? timeOut)
			: base(connectionString, timeOut)
		{
			// Because WriteOutput is set, ExecuteScalarSql attaches LogInfoMessage, so server
			// notifications are logged at debug level.
			WriteOutput = true;
		}

		private void LogInfoMessage(object sender, NpgsqlNotificationEventArgs e)
		{
			Logger.WriteLineDebug(e.Channel + " " + e.Payload);
		}

		private static string GetBackupFileName(string dbName)
		{
			// ToFileTime counts 100-nanosecond intervals, so a later backup gets a larger number,
			// as in "shop-<filetime>.backup" for database "shop".
			return $"{dbName}-{DateTime.Now.ToFileTime()}{BackupFileExtension}";
		}

		private static string GetBackupSearchPattern(string dbName)
		{
			// Matches any file that starts with the database name and a dash and ends in .backup,
			// which covers the names built by GetBackupFileName.
			return dbName + "-*.backup";
		}

		private static string GetBackupOptions(Dictionary<string, string> backupParams)
		{
			// A missing or blank PGOPTIONS becomes an empty string, so the child process gets an
			// empty PGOPTIONS instead of whatever value this process inherited.
			if (!backupParams.TryGetValue("PGOPTIONS", out string options) || string.IsNullOrWhiteSpace(options))
			{
				options = string.Empty;
			}

			return options;
		}

		private static void LogProcessError(string processName, ProcessResult result)
		{
			// Only writes a warning when stderr has text; callers judge success by the exit code.
			if (!string.IsNullOrWhiteSpace(result.StandardError))
			{
				Logger.WriteLineWarning(processName + " stderr: " + result.StandardError);
			}
		}

		/// <summary>
		/// Creates a directory for the backup file if it does not exist. Template method for testing purposes.
		/// </summary>
		/// <param name="backupPath">Absolute path to the backup directory.</param>
		protected virtual void CreateBackupDirectory(string backupPath)
		{
			ExtendedFile.EnsureDirectoryExists(backupPath);
		}

		public override object ExecuteScalarSql(string connectionString, string script, int? timeOut = null)
		{
			using (var connection = new NpgsqlConnection(connectionString))
			using (var command = connection.CreateCommand())
			{
				connection.Open();
				if (WriteOutput)
				{
					// The handler is attached after Open and goes away when the connection is
					// disposed at the end of the using block.
					connection.Notification += LogInfoMessage;
				}

				command.CommandText = script;
				if (timeOut.HasValue)
				{
					command.CommandTimeout = timeOut.Value;
				}

				// A null result gives null, and a database NULL (DBNull) gives an empty string
				// through ToString.
				return command.ExecuteScalar()?.ToString();
			}
		}

		public override bool ExecuteSql(string connectionString, string script, int? timeOut = null)
		{
			// The scalar value is thrown away, so this always returns true; failures surface as
			// exceptions.
			ExecuteScalarSql(connectionString, script, timeOut);
			return true;
		}

		public override DbDataReader ExecuteReader(string connectionString, string script, int? timeOut = null)
		{
			NpgsqlConnection connection = null;
			try
			{
				connection = new NpgsqlConnection(connectionString);
				connection.Open();
				NpgsqlCommand cmd = connection.CreateCommand();
				cmd.CommandText = script;
				if (timeOut.HasValue)
				{
					cmd.CommandTimeout = timeOut.Value;
				}
				// The connection is not disposed here: with CloseConnection, disposing the reader
				// closes it, so the caller must dispose the reader.
				return cmd.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch (Exception e)
			{
				connection?.Dispose();
				// The connection is released on failure, then a plain Exception is thrown with the
				// inner exception's message when there is one, or else with the outer one's.
				throw new Exception(e.InnerException?.Message ?? e.Message);
			}
		}

		public override bool Backup(string connectionString, Dictionary<string, string> backupParams)
		{
			var backupPath = GetBackupPath(backupParams);
			CreateBackupDirectory(backupPath);

			var connectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString);
			var backupFilePath = Path.Combine(backupPath, GetBackupFileName(connectionStringBuilder.Database));

			// ArgumentList passes each item as a separate argument without shell quoting. Custom
			// format (c) is what pg_restore reads, and -f writes to the file, so only stderr is
			// captured.
			var processInfo = new ProcessStartInfo
			{
				FileName = "pg_dump",
				UseShellExecute = false,
				RedirectStandardOutput = false,
				RedirectStandardError = true,
				ArgumentList =
				{
					"--host", connectionStringBuilder.Host,
					"--port", connectionStringBuilder.Port.ToString(),
					"--username", connectionStringBuilder.Username,
					"--format", "c",
					"--blobs",
					"-c",
					"-f", backupFilePath,
					connectionStringBuilder.Database
				},
			};
			// The password goes to pg_dump through the PGPASSWORD environment variable rather than
			// the argument list.
			processInfo.EnvironmentVariables["PGPASSWORD"] = connectionStringBuilder.Password;
			processInfo.EnvironmentVariables["PGOPTIONS"] = GetBackupOptions(backupParams);

			Logger.WriteLineInfo($"Running pg_dump to '{backupFilePath}'");
			var result = ProcessUtility.StartProcess(processInfo);
			LogProcessError("pg_dump", result);

			// Success needs a zero exit code, an existing file and a non-empty file, checked in
			// that order.
			if (result.ExitCode != 0)
			{
				Logger.WriteLineError($"pg_dump exited with code {result.ExitCode}");
				return false;
			}

			if (!FileSystem.FileExists(backupFilePath))
			{
				Logger.WriteLineError($"pg_dump exited with code 0 but backup file is missing: '{backupFilePath}'");
				return false;
			}

			var backupFileSize = FileSystem.GetFileSize(backupFilePath);
			if (backupFileSize == 0)
			{
				Logger.WriteLineError($"pg_dump produced an empty backup file: '{backupFilePath}'");
				return false;
			}

			Logger.WriteLineInfo($"Backup file created: '{backupFilePath}' ({backupFileSize} bytes)");
			return true;
		}

		public override bool Restore(string connectionString, Dictionary<string, string> backupParams)
		{
			var backupPath = GetBackupPath(backupParams);
			var connectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString);

			if (!FileSystem.DirectoryExists(backupPath))
			{
				Logger.WriteLineError($"Backup directory does not exist: '{backupPath}'");
				return false;
			}

			var backupSearchPattern = GetBackupSearchPattern(connectionStringBuilder.Database);
			// Whatever FindLatestFile returns is restored; a null or empty result means no match.
			var backupFilePath = FileSystem.FindLatestFile(backupPath, backupSearchPattern);

			if (string.IsNullOrEmpty(backupFilePath))
			{
				Logger.WriteLineError($"No backup file found in '{backupPath}' matching '{backupSearchPattern}'");
				return false;
			}

			Logger.WriteLineInfo($"Selected backup file for restore: '{backupFilePath}'");

			// --clean with --if-exists drops existing objects before recreating them, without
			// erroring on objects that are absent.
			var processInfo = new ProcessStartInfo
			{
				FileName = "pg_restore",
				UseShellExecute = false,
				RedirectStandardOutput = false,
				RedirectStandardError = true,
				ArgumentList =
				{
					"--host", connectionStringBuilder.Host,
					"--port", connectionStringBuilder.Port.ToString(),
					"--dbname", connectionStringBuilder.Database,
					"--username", connectionStringBuilder.Username,
					"--clean",
					"--if-exists",
					backupFilePath
				},
			};
			processInfo.EnvironmentVariables["PGPASSWORD"] = connectionStringBuilder.Password;
			processInfo.EnvironmentVariables["PGOPTIONS"] = GetBackupOptions(backupParams);

			Logger.WriteLineInfo($"Running pg_restore from '{backupFilePath}'");
			var result = ProcessUtility.StartProcess(processInfo);
			LogProcessError("pg_restore", result);

			if (result.ExitCode != 0)
			{
				Logger.WriteLineError($"pg_restore exited with code {result.ExitCode}");
				return false;
			}

			// Unlike Backup, success here rests only on the exit code.
			return true;
		}
	}
}
