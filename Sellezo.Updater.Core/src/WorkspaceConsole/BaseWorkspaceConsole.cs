using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.WorkspaceConsole
{
	/// <summary>
	/// Represents abstract base class for Workspace Console.
	/// </summary>
	public abstract class BaseWorkspaceConsole : IWorkspaceConsole
	{
		/// <summary>
		/// Exit codes, that gets back Workspace Console.
		/// </summary>
		private enum ExitCode
		{
			OK = 0,
			GeneralError = -1,
			InstallData = -2,
			InstallSqlScript = -3
		}

		public abstract string Directory { get; }

		public abstract string FileName { get; }

		public string WebAppRootDirectory { get; set; }

		public string FilePath => Path.Combine(Directory, FileName);

		public string ConfigFileName => FileName + ".config";

		public string ConfigFilePath => Path.Combine(Directory, ConfigFileName);

		public XmlNode Config
		{
			get
			{
				ValidateConfigPath();
				var configDocument = new XmlDocument();
				configDocument.Load(ConfigFilePath);
				return configDocument.DocumentElement;
			}
		}


		public XmlNode DbConfigNode
		{
			get
			{
				string dbConfigNodeSelector = "/configuration/norlelia/db/general[@connectionStringName]";
				return Config.SelectSingleNode(dbConfigNodeSelector);
			}
		}

		public string DbEngineType
		{
			get
			{
				string[] engineType = DbConfigNode.Attributes["engineType"].Value.Split();
				return engineType[0]?.Split('.')[^2];
			}
		}

		public string ConnectionStringName => DbConfigNode.Attributes["connectionStringName"].Value;

		public XmlNode ConnectionStringNode
		{
			get
			{
				string connectionStringName = ConnectionStringName;
				string connectionStringSelector = $"connectionStrings/add[@name=\"{connectionStringName}\"]";
				return Config.SelectSingleNode(connectionStringSelector);
			}
		}

		public string CurrentSchemaName
		{
			get => DbConfigNode.Attributes["currentSchemaName"]?.Value;
			set
			{
				XmlNode node = DbConfigNode;
				node.Attributes["currentSchemaName"].Value = value;
				node.OwnerDocument.Save(ConfigFilePath);
			}
		}


		public string LoadFromRemoteSources
		{
			get => Config.SelectSingleNode("runtime/loadFromRemoteSources/@enabled")?.Value;

			set
			{
				XmlNode config = Config;
				XmlDocument doc = config.OwnerDocument;
				XmlNode runtimeNode = config.SelectSingleNode("runtime");
				XmlNode loadFromRemoteSourcesNode = runtimeNode.SelectSingleNode("loadFromRemoteSources");
				if (loadFromRemoteSourcesNode != null)
				{
					XmlAttribute enableAttribute = loadFromRemoteSourcesNode.Attributes["enabled"];
					if (string.Equals(value, enableAttribute.Value, StringComparison.OrdinalIgnoreCase))
					{
						return;
					}

					if (!string.IsNullOrWhiteSpace(value))
					{
						enableAttribute.Value = value;
					}
					else
					{
						runtimeNode.RemoveChild(loadFromRemoteSourcesNode);
					}
				}
				else
				{
					var xmlNode = doc.CreateDocumentFragment();
					xmlNode.InnerXml = $"<loadFromRemoteSources enabled=\"{value}\" />";
					runtimeNode.AppendChild(xmlNode);
				}

				doc.Save(ConfigFilePath);
			}
		}

		public string ConnectionString
		{
			get => ConnectionStringNode.Attributes["connectionString"].Value;

			set
			{
				XmlNode node = ConnectionStringNode;
				node.Attributes["connectionString"].Value = value;
				node.OwnerDocument.Save(ConfigFilePath);
			}
		}

		/// <summary>
		/// Timeout for connections with database.
		/// </summary>
		public string Timeout
		{
			get => DbRepository.GetConnectionStringTimeout();
			set => ConnectionString = DbRepository.SetConnectionStringTimeout(value);
		}

		private BaseDbRepository DbRepository =>
			DbRepositoryFactory.GetRepository(DbEngineType, ConnectionString);

		/// <summary>
		/// Overriding workspace connection timeout (WCConnectionTimeout).
		/// </summary>
		public string WCConnectionTimeout { get; set; }

		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

		private bool _skipInstallDataErrors = true;
		private bool _skipInstallSqlScriptErrors;


		/// <summary>
		/// Initializes a new instance of the <see cref="BaseWorkspaceConsole">
		/// BaseWorkspaceConsole</see> class.
		/// </summary>
		/// <param name="webAppRootDirectory">Path to web application root directory.</param>
		public BaseWorkspaceConsole(string webAppRootDirectory) => WebAppRootDirectory = webAppRootDirectory;

		private static string GetArguments(Dictionary<string, string> parameters)
		{
			var sb = new StringBuilder();
			foreach (KeyValuePair<string, string> parameter in parameters)
			{
				sb.Append('-')
					.Append(parameter.Key);
				if (!string.IsNullOrWhiteSpace(parameter.Value))
				{
					sb.Append('=');
					if (parameter.Value.Contains(" "))
					{
						sb.Append('"')
							.Append(parameter.Value)
							.Append('"');
					}
					else
					{
						sb.Append(parameter.Value);
					}
				}

				sb.Append(' ');
			}

			return sb.ToString().Trim();
		}

		/// <summary>
		/// Checks the exit code of Workspace Console execution.
		/// </summary>
		/// <param name="exitCode">Exit code value.</param>
		/// <returns>True, if exit code is OK.</returns>
		private bool CheckExitCode(ExitCode exitCode)
		{
			if (!Enum.IsDefined(typeof(ExitCode), exitCode))
			{
				Logger.WriteLineError($"Unknown Workspace Console exit code: {exitCode}");
				return false;
			}

			bool skipInstallDataErrors = exitCode.Equals(ExitCode.InstallData) && _skipInstallDataErrors;
			bool skipSqlScriptErrors = exitCode.Equals(ExitCode.InstallSqlScript) && _skipInstallSqlScriptErrors;
			return exitCode.Equals(ExitCode.OK) | skipInstallDataErrors | skipSqlScriptErrors;
		}

		private void ValidateExePath()
		{
			if (!File.Exists(FilePath))
			{
				throw new FileNotFoundException("Can't find workspace console executable file", FilePath);
			}
		}

		private void ValidateConfigPath()
		{
			if (!File.Exists(ConfigFilePath))
			{
				throw new FileNotFoundException("Can't find workspace console config file", ConfigFilePath);
			}
		}

		public abstract ApplicationType ApplicationType { get; }


        public static BaseWorkspaceConsole CreateWorkspaceConsole(string webAppRootDirectory, ApplicationType applicationType)
        {
            switch (applicationType)
            {
                case Configuration.ApplicationType.NetFramework:
                    return new NetFxWorkspaceConsole(webAppRootDirectory);
                case Configuration.ApplicationType.NetCore:
                    return new NetCoreWorkspaceConsole(webAppRootDirectory);
                default:
                    throw new PlatformNotSupportedException($"Not supported applicationType: '{applicationType}'");
            }
        }

        public static IWorkspaceConsole GetWorkspaceConsole(ISiteInfo siteInfo, IPkgInfo pkgInfo)
        {
            bool isUseInstallPackageWsC = FeatureProvider.GetFeature("UseInstallPackageWsC");
            return isUseInstallPackageWsC
                ? pkgInfo.WorkspaceConsole
                : siteInfo.WorkspaceConsole;
        }

		public abstract ProcessStartInfo GetStartInfo(string arguments);
        public abstract void Prepare();

		/// <summary>
		/// Starts Workspace Console process with arguments and waiting to close
		/// </summary>
		/// <param name="parameters">Dictionary with arguments for Workspace Console.</param>
		/// <returns>True, if the exit code is OK.</returns>
		public bool Execute(Dictionary<string, string> parameters)
		{
			bool result = false;
			string arguments = GetArguments(parameters);
			ValidateExePath();
			string currentLoadFromRemoteSources = LoadFromRemoteSources;
			LoadFromRemoteSources = "true";
			string currentConnectionTimeout = Timeout;
			if (!string.IsNullOrWhiteSpace(WCConnectionTimeout))
			{
				Timeout = WCConnectionTimeout;
			}

			ProcessStartInfo startInfo = GetStartInfo(arguments);
			using (var process = new Process {StartInfo = startInfo})
			{
				process.Start();
				process.WaitForExit();
				ExitCode wsExitCode = (ExitCode)(sbyte)process.ExitCode;
				process.Close();
				result = CheckExitCode(wsExitCode);
			}

			LoadFromRemoteSources = currentLoadFromRemoteSources;
			if (!string.IsNullOrWhiteSpace(WCConnectionTimeout))
			{
				Timeout = currentConnectionTimeout;
			}

			return result;
		}

    }
}
