namespace Sellezo.Updater.Downloader;

/// <summary>Facade for downloading update packages. Callers invoke Download() and receive local package directories.</summary>
public interface IDownloader
{
    /// <summary>Download update packages for the specified product and versions.</summary>
    DownloadResult Download(DownloadRequest request);
}
