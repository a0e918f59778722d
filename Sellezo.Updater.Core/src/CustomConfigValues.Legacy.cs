/*
 * Preserves client-specific config values across an update. Backup reads a target list from
 * customConfig.json in ConfigurationDirectory after substituting path macros from the site and its
 * workspace console. It then reads each value from its file and stores the list as JSON in a
 * per-site temp folder. Restore loads that JSON and writes each value back. Backup must run first,
 * and both calls must see the same WebRootName because it names the temp folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Sellezo.Updater.InstallPackages;
using Sellezo.Updater.WorkspaceConsole;

namespace Sellezo.Updater
{
	public class CustomConfigValues
    {
        public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
        /// <summary>
        /// The relative default "." resolves against the process's current directory.
        /// </summary>
        public static string ConfigurationDirectory { get; set; } = ".";

        private readonly string SourceFileName = "customConfig.json";
        private readonly string TempFileName = "customConfigValues.json";

        private ISiteInfo SiteInfo { get; set; }

        private IPkgInfo PkgInfo { get; set; }

        /// <summary>
        /// With web root "D:\www\shop" this is "shop" under the system temp path; it is not created
        /// here, so writing fails if the folder is absent.
        /// </summary>
        private string TempDirectory => Path.Combine(Path.GetTempPath(), SiteInfo.WebRootName);

        private string TempFilePath => Path.Combine(TempDirectory, TempFileName);

        public CustomConfigValues(ISiteInfo siteInfo, IPkgInfo pkgInfo)
        {
            SiteInfo = siteInfo;
            PkgInfo = pkgInfo;
        }

        private List<CustomConfigValue> GetCustomConfigTargets()
        {
            var tagetsDescriptorText = File.ReadAllText(Path.Combine(ConfigurationDirectory, SourceFileName));
            var macros = GetMacros();
            // Macros are replaced in the raw text before it is deserialized into targets.
            var targets = JsonSerializer.Deserialize<List<CustomConfigValue>>(MacrosApplier.Apply(tagetsDescriptorText, macros, throwIfBad: true));
            return targets;
        }

        private Dictionary<string, string> GetMacros()
        {
            var workspaceConsole = BaseWorkspaceConsole.GetWorkspaceConsole(SiteInfo, PkgInfo);
            return new Dictionary<string, string> {
                { "${WebRootDirectory}", SiteInfo.WebRootDirectory },
                { "${WebAppRootDirectory}", SiteInfo.WebAppRootDirectory },
                { "${WebConfigFilePath}", SiteInfo.WebConfigFilePath },
                { "${WorkspaceConsoleDirectory}", workspaceConsole.Directory },
                { "${WorkspaceConsoleConfigFilePath}", workspaceConsole.ConfigFilePath },
            };
        }

        public void Backup()
        {
			Logger.WriteLineDebug("Backuping client config values:");

			var targets = GetCustomConfigTargets();
			foreach (var value in targets)
			{
				value.Read();
			}
			// Serialized after Read, so each captured Value travels with its Source, XPath and
			// Kind.
			var backupString = JsonSerializer.Serialize(targets);
			File.WriteAllText(TempFilePath, backupString);
		}

		public void Restore()
		{
			Logger.WriteLineDebug("Restoring client config values:");

			var loadedTargetsString = File.ReadAllText(TempFilePath);
			// Entries carry the values captured at backup time, so Write skips only those that
			// were never found.
			var loadedTargets = JsonSerializer.Deserialize<List<CustomConfigValue>>(loadedTargetsString);
			foreach (var target in loadedTargets)
			{
				target.Write();
			}
		}
	}
}
