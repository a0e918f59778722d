/*
 * Names of the updater's feature flags that the program reads through nameof.
 */
namespace Sellezo.Updater.StageHandlers;

public enum UpdaterFeature
{
    RunUpdaterInClassicMode
}
