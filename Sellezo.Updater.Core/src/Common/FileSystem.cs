/*
 * Wraps the System.IO calls that the PostgreSQL repository uses to check and find backup files;
 * FindLatestFile returns null when the directory is missing or nothing matches.
 */
namespace Sellezo.Updater.Common
{
	using System.IO;
	using System.Linq;

	public class FileSystem : IFileSystem
	{
		public bool FileExists(string filePath) => File.Exists(filePath);

		public bool DirectoryExists(string directoryPath) => Directory.Exists(directoryPath);

		/// <summary>
		/// Throws when the file does not exist, so callers check FileExists first.
		/// </summary>
		public long GetFileSize(string filePath) => new FileInfo(filePath).Length;

		public string FindLatestFile(string directoryPath, string searchPattern)
		{
			if (!Directory.Exists(directoryPath))
			{
				return null;
			}

			// Orders by name, not write time, so "latest" is the file whose name sorts last.
			return new DirectoryInfo(directoryPath)
				.GetFiles(searchPattern)
				.OrderByDescending(f => f.Name)
				.FirstOrDefault()?.FullName;
		}
	}
}
