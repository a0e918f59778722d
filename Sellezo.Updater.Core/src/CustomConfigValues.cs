/*
 * Saves the configured settings before an update and restores them afterwards. Backup reads the
 * target list from customConfig.json in ConfigurationDirectory and fills its ${...} placeholders
 * with the site's paths. It then reads each target and writes the list, values included, as JSON
 * into a folder under the system temp directory named after WebRootName. Restore has to run after
 * Backup, because it only reads that temp file back and calls Write on each entry.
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
		private ISiteInfo SiteInfo { get; set; }
		private IPkgInfo PkgInfo { get; set; }
		/// <summary>
		/// Sites with different WebRootName values get separate backup files.
		/// </summary>
		private string TempDirectory => Path.Combine(Path.GetTempPath(), SiteInfo.WebRootName);
		private string TempFilePath => Path.Combine(TempDirectory, TempFileName);
		private readonly string SourceFileName = "customConfig.json";
		private readonly string TempFileName = "customConfigValues.json";

		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		public static string ConfigurationDirectory { get; set; } = ".";

		///<summary>
		/// Конструктор
		///</summary>
		public CustomConfigValues(ISiteInfo siteInfo, IPkgInfo pkgInfo)
		{
			SiteInfo = siteInfo;
			PkgInfo = pkgInfo;
		}

		private List<CustomConfigValue> GetCustomConfigTargets()
		{
			string source = File.ReadAllText(Path.Combine(ConfigurationDirectory, SourceFileName));
			Dictionary<string, string> macros = GetMacros();
			string preparedSource = MacrosApplier.ApplyToJson(source, macros);
			// System.Text.Json builds each entry through the public constructor, matching source,
			// xpath and kind to properties, then sets Value when it is present.
			return JsonSerializer.Deserialize<List<CustomConfigValue>>(preparedSource);
		}

		private Dictionary<string, string> GetMacros()
		{
			// Both workspace console paths are taken from the console chosen for this site and
			// package.
			IWorkspaceConsole workspaceConsole = BaseWorkspaceConsole.GetWorkspaceConsole(SiteInfo, PkgInfo);
			return new Dictionary<string, string>() {
				{ "${WebRootDirectory}", SiteInfo.WebRootDirectory },
				{ "${WebAppRootDirectory}", SiteInfo.WebAppRootDirectory },
				{ "${WebConfigFilePath}", SiteInfo.WebConfigFilePath },
				{ "${WorkspaceConsoleDirectory}", workspaceConsole.Directory },
				{ "${WorkspaceConsoleConfigFilePath}", workspaceConsole.ConfigFilePath }
			};
		}

		public void Backup()
		{
			Logger.WriteLineDebug("Backuping client config values:");
			var targets = GetCustomConfigTargets();
			foreach (var keySetting in targets) {
				keySetting.Read();
			}
			var content = JsonSerializer.Serialize(targets);
			// Any earlier backup for the same site is overwritten.
			File.WriteAllText(TempFilePath, content);
		}

		public void Restore()
		{
			Logger.WriteLineDebug("Restoring client config values:");
			string filePath = TempFilePath;
			string content = File.ReadAllText(filePath);
			// Macros are not applied again here, because the paths were already expanded when
			// Backup wrote the file.
			var targets = JsonSerializer.Deserialize<List<CustomConfigValue>>(content);
			foreach (var keySetting in targets) {
				keySetting.Write();
			}
		}
	}
}
