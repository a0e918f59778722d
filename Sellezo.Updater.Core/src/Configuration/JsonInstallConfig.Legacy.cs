/*
 * Reads install settings from a JSON file, by default sellezo.json, but only after the base
 * constructor has confirmed that the file exists.
 */
namespace Sellezo.Updater.Configuration
{
	using System.Linq;
	using Microsoft.Extensions.Configuration;

	public class JsonInstallConfig : BaseInstallConfig
	{
		private const string DefaultConfigFilePath = "sellezo.json";

		public JsonInstallConfig() : this(DefaultConfigFilePath) { }

		public JsonInstallConfig(string path) : base(path)
		{
			var paramsFile = new ConfigurationBuilder()
				.AddJsonFile(Path.GetFullPath(path), optional: true, reloadOnChange: true)
				.Build();

			Params = paramsFile.GetChildren().ToDictionary(p => p.Key, p => p.Value);
			// Params takes only top-level keys, so the Backup section shows up there with a null
			// value and its entries are copied here instead.
			BackupParams = paramsFile.GetSection("Backup").GetChildren().ToDictionary(p => p.Key, p => p.Value);
		}
	}
}
