namespace Sellezo.Updater.Downloader.Transport;

/// <summary>
/// The pause between retry attempts, abstracted so tests do not wait real time.
/// </summary>
public interface IRetryDelay
{
    /// <summary>
    /// Waits for the given delay.
    /// </summary>
    /// <param name="delay">The pause before the next retry attempt.</param>
    void Wait(TimeSpan delay);
}
