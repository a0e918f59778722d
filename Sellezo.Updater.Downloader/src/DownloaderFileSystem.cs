/*
 * The few file-system steps the downloader repeats: making a file's parent folder, emptying a
 * folder, the size of a partly written file (0 when there is none) and deleting a file.
 */
namespace Sellezo.Updater.Downloader;

public static class DownloaderFileSystem
{
    public static void EnsureParentDirectory(string path) =>
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

    public static void RecreateDirectory(string directory)
    {
        if (Directory.Exists(directory))
            Directory.Delete(directory, recursive: true);
        Directory.CreateDirectory(directory);
    }

    public static long GetFileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    public static void DeleteFile(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}
