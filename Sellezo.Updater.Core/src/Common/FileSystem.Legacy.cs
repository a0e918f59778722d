/*
 * Thin wrappers over System.IO for existence checks, file size and picking the newest file in a
 * folder, behind IFileSystem.
 */
namespace Sellezo.Updater.Common
{
	using System.IO;
	using System.Linq;

	/// <summary>
	/// Default implementation of file system operations using System.IO APIs.
	/// </summary>
	public class FileSystem : IFileSystem
	{
		/// <inheritdoc />
		public bool FileExists(string filePath)
		{
			return File.Exists(filePath);
		}

		/// <inheritdoc />
		public bool DirectoryExists(string directoryPath)
		{
			return Directory.Exists(directoryPath);
		}

		/// <inheritdoc />
		public long GetFileSize(string filePath)
		{
			return new FileInfo(filePath).Length;
		}

		/// <inheritdoc />
		public string FindLatestFile(string directoryPath, string searchPattern)
		{
			if (!Directory.Exists(directoryPath))
			{
				return null;
			}

			// The newest file is chosen by file name order, not timestamps. Names compare as text,
			// so backup_2 is picked over backup_10, and no match yields null.
			var latestFile = new DirectoryInfo(directoryPath)
				.GetFiles(searchPattern)
				.OrderByDescending(f => f.Name)
				.FirstOrDefault();

			return latestFile?.FullName;
		}
	}
}
