/*
 * Gathers logs from several collectors into one zip. Each ILogCollector writes into one fresh
 * temporary directory, that directory is zipped to logFilePath, and then it is deleted.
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
			// A random name gives each call its own directory.
			string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			ExtendedFile.EnsureDirectoryExists(tempDirectory);

			return tempDirectory;
		}

		private static void CreateArchive(string tempDirectory, string logFilePath)
		{
			if (File.Exists(logFilePath))
			{
				// ZipFile.CreateFromDirectory throws when the target exists, so an older archive
				// at the same path is removed first.
				File.Delete(logFilePath);
			}

			ZipFile.CreateFromDirectory(tempDirectory, logFilePath);
		}

		public static void CollectLogs(List<ILogCollector> logCollectors, string logFilePath)
		{
			Logger.WriteLineDebug(string.Empty);
			Logger.WriteLineInfo("Collecting logs to the " + logFilePath + "\n");

			string tempDirectory = CreateTempDirectory();

			logCollectors.ForEach(logCollector => logCollector.CollectLogs(tempDirectory));

			CreateArchive(tempDirectory, logFilePath);

			Directory.Delete(tempDirectory, true);

			Logger.WriteLineInfo("Collecting logs successful");
		}
	}
}
