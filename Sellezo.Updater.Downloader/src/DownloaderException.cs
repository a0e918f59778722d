/*
 * The updater's typed download error: its message is the line shown to the user. It derives from
 * Exception, not IOException, so the transport's and the extractor's IO catch filters never retry
 * or re-wrap it.
 */
namespace Sellezo.Updater.Downloader;

public sealed class DownloaderException(string message) : Exception(message);
