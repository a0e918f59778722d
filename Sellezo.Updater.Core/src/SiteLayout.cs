/*
 * Holds the fixed file and folder names of a deployed site and derives paths from the web root by
 * application type. Every type other than NetCore falls to the framework layout.
 */
using System.IO;
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater
{
	public static class SiteLayout
	{
		public static string ConnectionStringsFileName => "ConnectionStrings.config";
		public static string VersionAssemblyFileName => "Norlelia.Common.dll";
		public static string NetHostFileName => "Norlelia.WebHost.dll";
		public static string NetFrameworkAppDirectoryName => "Norlelia.WebApp";
		public static string NetAppSettingsFileName => "appsettings.json";

		/// <summary>
		/// NetCore uses the host assembly name plus ".config", and every other type uses
		/// Web.config.
		/// </summary>
		public static string GetWebConfigFileName(ApplicationType applicationType) =>
			applicationType switch {
				ApplicationType.NetCore => $"{NetHostFileName}.config",
				_ => "Web.config"
			};

		/// <summary>
		/// For a web root of C:\site, NetCore gives C:\site and NetFramework gives C:\site\bin.
		/// </summary>
		public static string GetBinDirectory(string webRootDirectory, ApplicationType applicationType) =>
			applicationType switch {
				ApplicationType.NetCore => webRootDirectory,
				_ => Path.Combine(webRootDirectory, "bin")
			};

		/// <summary>
		/// The framework web app lives in a fixed subfolder of the web root, while NetCore uses the
		/// root itself.
		/// </summary>
		public static string GetWebAppRootDirectory(string webRootDirectory, ApplicationType applicationType) =>
			applicationType switch {
				ApplicationType.NetCore => webRootDirectory,
				_ => Path.Combine(webRootDirectory, NetFrameworkAppDirectoryName)
			};
	}
}
