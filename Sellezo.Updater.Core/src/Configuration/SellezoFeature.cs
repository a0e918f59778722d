/*
 * Names the sellezo.json keys that hold the user's download choices: the product and locale, the
 * target and skipped versions, the artifact hub credentials, the parts of a package to leave out
 * and the address of the version manifest.
 */
namespace Sellezo.Updater.Configuration
{
	public static class SellezoFeature
	{
		public const string Product = "Product";
		public const string TargetVersion = "TargetVersion";
		public const string SkipVersions = "SkipVersions";
		public const string Locale = "Locale";
		public const string HubUser = "HubUser";
		public const string HubPassword = "HubPassword";
		public const string SkipBinary = "SkipBinary";
		public const string SkipScenario = "SkipScenario";
		public const string SkipResKit = "SkipResKit";
		public const string SkipCumulativeScenarios = "SkipCumulativeScenarios";
		public const string VersionsUrl = "VersionsUrl";
	}
}
