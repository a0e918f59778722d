namespace Sellezo.Updater.Common
{
	/// <summary>
	/// Abstraction over file system operations to allow mocking in tests
	/// </summary>
	public interface IFileSystem
	{
		/// <summary>
		/// Checks if a file exists at the specified path
		/// </summary>
		/// <param name="filePath">Path to the file</param>
		/// <returns>True if file exists, false otherwise</returns>
		bool FileExists(string filePath);

		/// <summary>
		/// Checks if a directory exists at the specified path
		/// </summary>
		/// <param name="directoryPath">Path to the directory</param>
		/// <returns>True if directory exists, false otherwise</returns>
		bool DirectoryExists(string directoryPath);

		/// <summary>
		/// Gets the size of a file in bytes
		/// </summary>
		/// <param name="filePath">Path to the file</param>
		/// <returns>File size in bytes</returns>
		long GetFileSize(string filePath);

		/// <summary>
		/// Finds the most recently created file matching the search pattern in the specified directory
		/// </summary>
		/// <param name="directoryPath">Directory to search in</param>
		/// <param name="searchPattern">Search pattern (e.g., "Sellezo.Updater-*.exe")</param>
		/// <returns>Path to the most recent file, or null if no file found</returns>
		string FindLatestFile(string directoryPath, string searchPattern);
	}
}
