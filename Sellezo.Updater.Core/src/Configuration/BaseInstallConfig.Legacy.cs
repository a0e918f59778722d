namespace Sellezo.Updater.Configuration
{
	using Exceptions;
	using Hosting;

	using System.Collections.Generic;
	using System.IO;

	public class BaseInstallConfig : IInstallConfig
	{
		public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

		public string this[string key] {
			get {
				Params.TryGetValue(key, out string value);
				return value;
			}
		}

		public Dictionary<string, string> Params { get; set; }

		public Dictionary<string, string> BackupParams { get; set; }

		public ApplicationType ApplicationType => ExtendedEnum.GetValue<ApplicationType>(this["ApplicationType"]);

		public HostingType HostingType => ExtendedEnum.GetValue<HostingType>(this["HostingType"]);

		protected BaseInstallConfig(string path)
		{
			if (!File.Exists(path))
			{
				throw new InstallConfigFileException(path);
			}
		}

		/// <summary>
		/// Sellezon of an IInstallConfig instance, is abstracted from the file implementation by executing the classes of json or xml sellezon methods.
		/// </summary>
		public static IInstallConfig GetInstallConfig()
		{
			if (FeatureProvider.GetFeature("UseClassicConfig"))
			{
				return new XmlInstallConfig();
			}
			return new JsonInstallConfig();
		}
	}
}
