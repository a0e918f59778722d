/*
 * Feature provider that returns false for every feature name it is asked about.
 */
namespace Sellezo.Updater.Configuration;

public sealed class NoOpFeatureProvider : IFeatureProvider
{
	public bool GetFeature(string featureName) => false;
}
