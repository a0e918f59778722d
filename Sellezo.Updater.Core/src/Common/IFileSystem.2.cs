namespace Sellezo.Updater.Common
{
    public interface IFileSystem
    {
        bool FileExists(string filePath);
        bool DirectoryExists(string directoryPath);

        long GetFileSize(string filePath);

        string FindLatestFile(string directoryPath, string searchPattern);
    }
}
