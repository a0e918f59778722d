/*
 * Loads install settings from an XML file, "install.xml" by default. Params takes the top-level
 * keys and BackupParams takes the children of the Backup section.
 */
namespace Sellezo.Updater.Configuration
{
	using System.Linq;
	using Microsoft.Extensions.Configuration;

	public class XmlInstallConfig : BaseInstallConfig
	{
		private const string DefaultConfigFilePath = "install.xml";

		public XmlInstallConfig() : this(DefaultConfigFilePath)	{ }

		public XmlInstallConfig(string path) : base(path)
		{
			var paramsFile = new ConfigurationBuilder()
				.AddXmlFile(path)
				.Build();

			// The Backup section itself also lands here with a null value, since only its children
			// carry values.
			Params = paramsFile.GetChildren().ToDictionary(p => p.Key, p => p.Value);
			BackupParams = paramsFile.GetSection("Backup").GetChildren().ToDictionary(p => p.Key, p => p.Value);
		}
	}
}
