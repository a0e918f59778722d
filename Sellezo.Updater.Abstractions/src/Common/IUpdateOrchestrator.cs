/*
 * Top-level host commands, each returning an integer result.
 */
namespace Sellezo.Updater.Common
{
    public interface IUpdateOrchestrator
    {
        int RunUpdate();
        int RunDownloader();
        int ShowConfig();
        int ViewChangelog();
        int RemoveRollbackMarker();
    }
}
