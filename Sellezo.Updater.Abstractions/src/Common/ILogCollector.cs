/*
 * Collects logs into the destination path a caller gives.
 */
namespace Sellezo.Updater.Common
{
    public interface ILogCollector
    {
        void CollectLogs(string destinationPath);
    }
}
