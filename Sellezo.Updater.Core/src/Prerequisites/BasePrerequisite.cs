/*
 * Base for prerequisites: stores the site and expected version, and exposes static settings
 * (logger, feature provider, configuration and artifacts directories, both defaulting to the
 * current directory) that subclasses read.
 */
using Sellezo.Updater;

namespace Sellezo.Updater.Prerequisites
{
	public abstract class BasePrerequisite : PrerequisiteItem
	{
		protected ISiteInfo _siteInfo;
		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
		public static readonly string notAvailableVersion = "<not available>";
		public static Sellezo.Updater.Configuration.IFeatureProvider FeatureProvider { get; set; } = new Sellezo.Updater.Configuration.NoOpFeatureProvider();
		public static string ConfigurationDirectory { get; set; } = ".";
		public static string ArtifactsDirectory { get; set; } = ".";

		public string ActualVersion { get; set; }

		public abstract bool Check();


		public BasePrerequisite(string expectedVersion, ISiteInfo siteInfo)
		{
			_siteInfo = siteInfo;
			this.ExpectedVersion = expectedVersion;
		}
	}
}
