/*
 * Reports a boolean flag for a feature looked up by its name.
 */
namespace Sellezo.Updater.Configuration;

public interface IFeatureProvider
{
	bool GetFeature(string featureName);
}
