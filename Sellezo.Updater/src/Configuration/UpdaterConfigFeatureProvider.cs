/*
 * Passes feature-flag lookups from the core to UpdaterConfig.GetFeature.
 */
namespace Sellezo.Updater.Configuration;

public sealed class UpdaterConfigFeatureProvider : IFeatureProvider
{
    public bool GetFeature(string featureName) => UpdaterConfig.GetFeature(featureName);
}
