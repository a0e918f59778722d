/*
 * Checks whether the database records compilation errors by running engine-specific SQL scripts
 * read from ConfigurationDirectory, and appends each failing project's errors to a time-stamped
 * text file under ArtifactsDirectory. Check first asks whether the history table exists and then
 * reads error rows. The outcome is stored so that ToString, which must be called after Check, can
 * report success or point to the log file.
 */
using System;
using System.Data.Common;
using System.IO;
using Sellezo.Updater;

namespace Sellezo.Updater.Prerequisites
{
	public class CompilationHistory : Database
	{
		private const string ScriptsDirectoryName = "CheckCompilationHistory";
		private const string TableExistFileName = "CheckCompilationHistoryTableExist.sql";
		private const string CheckCompilationFileName = "CheckCompilationHistory.sql";
		/// <summary>
		/// Scripts live in a subfolder named after the lower-cased engine type; Azure SQL reuses
		/// the mssql scripts.
		/// </summary>
		private string ScriptsDirectory => Path.Combine(ConfigurationDirectory, ScriptsDirectoryName,
			_siteInfo.DbEngineType.ToLowerInvariant() == "azuresql" ? "mssql" : _siteInfo.DbEngineType.ToLowerInvariant());
		private string LogFileName => $"CompilationErrors-{logDateTime}.txt";
		private string LogFilePath => Path.Combine(ArtifactsDirectory, LogFileName);

		/// <summary>
		/// Read once, when the instance is created, from the static FeatureProvider.
		/// </summary>
		private readonly bool skipCheck = FeatureProvider.GetFeature("SkipCheckCompilationHistory");
		private bool compilationResult;
		private readonly string logDateTime;

		public CompilationHistory(string expectedVersion, ISiteInfo siteInfo) : base(expectedVersion, siteInfo)
		{
			// Set once per instance, so all errors from one run append to the same file.
			logDateTime = DateTime.Now.ToString("yyyyMMddTHHmmss");
		}
		private bool CheckTableExists()
		{
			var fileNameSql = Path.Combine(ScriptsDirectory, TableExistFileName);
			var sql = File.ReadAllText(fileNameSql);
			var compilationHistoryCountExpected = "1";
			var compilationHistoryCountActual = DbRepository.ExecuteScalarSql(sql).ToString();
			if (compilationHistoryCountActual != compilationHistoryCountExpected)
			{
				return false;
			}
			return true;
		}
		private bool CheckCompilationFailed()
		{
			var fileNameSql = Path.Combine(ScriptsDirectory, CheckCompilationFileName);
			var sql = File.ReadAllText(fileNameSql);
			using var dataReader = DbRepository.ExecuteReader(sql);
			// No rows means no recorded errors, which counts as success.
			if (!dataReader.HasRows)
			{
				return true;
			}

			while (dataReader.Read())
			{
				var projectName = dataReader["ProjectName"].ToString();
				var errorsWarnings = dataReader["ErrorsWarnings"].ToString();
				LogCompilationError(projectName, errorsWarnings);
			}

			return false;
		}
		private void LogCompilationError(string projectName, string errorsWarnings)
		{
			ExtendedFile.EnsureDirectoryExists(ArtifactsDirectory);
			File.AppendAllText(LogFilePath, $"{projectName}:\n{errorsWarnings}\n\n");
		}

		public override bool Check()
		{
			// Passes when skipped, when the table is absent, or when no error rows exist;
			// short-circuiting means the error query only runs if the table exists.
			return compilationResult = skipCheck || !CheckTableExists() || CheckCompilationFailed();
		}

		public override string ToString()
		{
			var msg = "Compilation status";
			if (skipCheck)
			{
				return $"{msg} skipped by feature";
			}
			return $"{msg} {(compilationResult ? "success" : $"failed\nDetails in the file '{LogFilePath}'")}";
		}
	}
}
