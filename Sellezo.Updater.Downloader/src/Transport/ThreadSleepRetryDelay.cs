namespace Sellezo.Updater.Downloader.Transport;

/// <summary>
/// <see cref="IRetryDelay"/> that blocks the calling thread for the delay, the production
/// behavior between download attempts.
/// </summary>
public sealed class ThreadSleepRetryDelay : IRetryDelay
{
    /// <inheritdoc />
    public void Wait(TimeSpan delay) => Thread.Sleep(delay);
}
