/*
 * Answers whether a named feature is on; the no-op provider reports every feature as off.
 */
namespace Sellezo.Updater.Configuration
{
    public interface IFeatureProvider
    {
        bool GetFeature(string featureName);
    }

    public sealed class NoOpFeatureProvider : IFeatureProvider
    {
        public bool GetFeature(string featureName) => false;
    }
}
