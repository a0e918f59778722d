/*
 * Creates a fresh randomly named folder under the system temp path and lets every ILogCollector
 * write into it. It then zips that folder to the requested path and deletes the folder, so each
 * collector must finish writing inside its CollectLogs call.
 */
namespace Sellezo.Updater.Common
{
	using System.Collections.Generic;
	using System.IO;
	using System.IO.Compression;

	public static class LogCollector
	{
		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		private static string CreateTempDirectory()
		{
			string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			ExtendedFile.EnsureDirectoryExists(tempDirectory);
			return tempDirectory;
		}

		private static void CreateArchive(string tempDirectory, string logFilePath)
		{
			// ZipFile.CreateFromDirectory throws if the target file already exists, so an earlier
			// archive at the same path is removed first.
			if (File.Exists(logFilePath))
			{
				File.Delete(logFilePath);
			}
			ZipFile.CreateFromDirectory(tempDirectory, logFilePath);
		}

		public static void CollectLogs(List<ILogCollector> logCollectors, string logFilePath)
		{
			Logger.WriteLineDebug("");
			Logger.WriteLineInfo("Collecting logs to the " + logFilePath + "\n");

			var tempDirectory = CreateTempDirectory();
			logCollectors.ForEach(logCollector => logCollector.CollectLogs(tempDirectory));
			CreateArchive(tempDirectory, logFilePath);
			Directory.Delete(tempDirectory, true);

			Logger.WriteLineInfo("Collecting logs successful");
		}
	}
}
