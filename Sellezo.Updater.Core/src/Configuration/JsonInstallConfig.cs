/*
 * Loads install settings from a JSON file, by default sellezo.json resolved against the current
 * directory, after the base constructor has checked that the file exists and has set FilePath.
 * The file is read once into Params; later changes to it are not seen.
 */
namespace Sellezo.Updater.Configuration
{
	using Sellezo.Updater.Exceptions;
	using Microsoft.Extensions.Configuration;

	public class JsonInstallConfig : BaseInstallConfig
	{
		private const string DefaultConfigFilePath = "sellezo.json";

		public JsonInstallConfig() : this(DefaultConfigFilePath) { }

		public JsonInstallConfig(string path) : base(path)
		{
			var configurationBuilder = new ConfigurationBuilder();
			IConfigurationRoot config = configurationBuilder
				.AddJsonFile(FilePath, optional: true, reloadOnChange: false)
				.Build();
			LoadParams(config);
		}
	}
}
