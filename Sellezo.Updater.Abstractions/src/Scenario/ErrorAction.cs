/*
 * Lists the actions available on a step error: continue, ignore or stop.
 */
namespace Sellezo.Updater.Scenario
{
    public enum ErrorAction
    {
        Continue,
        Ignore,
        Stop
    }
}
