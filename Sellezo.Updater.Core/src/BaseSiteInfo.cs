/*
 * Describes one installed site for the updater. The constructor copies database, hosting and path
 * settings from a resolved environment, and the static CreateSiteInfo picks the .NET Framework or
 * .NET Core subclass by application type. Subclasses supply the web config name and the app root
 * and bin folders. From those, the class lazily derives and caches the app root, the version, the
 * Redis settings and the workspace console. The version comes from an assembly in the bin folder
 * unless the environment already gave one, and the Redis settings are parsed from the connection
 * strings file. Backup and Restore copy a whole folder tree in opposite directions, and all
 * logging goes through one static logger shared by every instance.
 */
namespace Sellezo.Updater
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Text.Json;
	using System.Xml;
	using Configuration;
	using DbRepositories;
	using Exceptions;
	using Hosting;
	using SiteEnvironment;
	using WorkspaceConsole;

	public abstract class BaseSiteInfo : ISiteInfo
	{
		/// <summary>
		/// XPath that picks the connectionString attribute of the add element named redis under any
		/// connectionStrings element; SelectSingleNode returns only the first match.
		/// </summary>
		private const string RedisConnectionStringSelector =
			"//connectionStrings/add[@name='redis']/@connectionString";

		private RedisConnectionSettings _redisConnection;
		private readonly Version _siteVersion;
		private Version _version;
		private string _webAppRootDirectory;

		private IWorkspaceConsole _workspaceConsole;

		public abstract string WebConfigFileName { get; }

		/// <summary>
		/// Application root directory.
		/// </summary>
		public abstract string GetWebAppRootDirectory();

		/// <summary>
		/// Site bin directory.
		/// </summary>
		public abstract string GetBinDirectory();

		#region Properties: Public

		public string DbServer { get; set; }

		public string Database { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public string WebServer { get; set; }

		/// <summary>
		/// IIS web site name.
		/// </summary>
		public string SiteName { get; set; }

		/// <summary>
		/// IIS application pool name.
		/// </summary>
		public string ApplicationPoolName { get; set; }

		/// <summary>
		/// IIS application path.
		/// </summary>
		public string IisApplicationPath { get; set; }

		/// <summary>
		/// App ports where Kestrel listens (a `;`-separated list).
		/// </summary>
		public string KestrelPorts { get; set; }

		/// <summary>
		/// Redis connection settings read from the site's <c>connectionStrings.config</c>.
		/// </summary>
		public RedisConnectionSettings RedisConnection => _redisConnection ?? (_redisConnection = ReadRedisConnection());

		public string DataCenter { get; set; }

		public string DataCenterDomain { get; set; }

		/// <summary>
		/// Installed product (e.g. Marketing, Sales).
		/// </summary>
		public string Product { get; set; }

		/// <summary>
		/// Version.
		/// </summary>
		public Version Version => _version
				?? (_version = GetVersion());

		/// <summary>
		/// Version with application type. Application type - net or net-core.
		/// </summary>
		public string VersionString => $"{Version} {ApplicationType}";

		public string Localization { get; set; }

		public string InfluxUrl { get; set; }

		/// <summary>
		/// Connection string.
		/// </summary>
		public string ConnectionString { get; set; }

		/// <summary>
		/// Site connection string.
		/// </summary>
		public string SiteConnectionString { get; set; }

		/// <summary>
		/// Database engine type.
		/// </summary>
		public string DbEngineType { get; set; }

		/// <summary>
		/// Database repository.
		/// </summary>
		public IDbRepository DbRepository => DbRepositoryFactory
			.GetRepository(DbEngineType, ConnectionString);

		public string CurrentSchemaName { get; set; }

		/// <summary>
		/// Root site directory. There are site data.
		/// </summary>
		public string WebRootDirectory { get; set; }

		/// <summary>
		/// Application root directory.
		/// <remarks>
		/// It is equal to the root site directory in net core site.
		/// </remarks>
		/// </summary>
		public string WebAppRootDirectory {
			get {
				// Null, empty or whitespace counts as unset, so the abstract lookup runs on first
				// read and again after a blank value is assigned; a non-blank value given to the
				// setter is used instead of the lookup.
				if (string.IsNullOrWhiteSpace(_webAppRootDirectory)) {
					_webAppRootDirectory = GetWebAppRootDirectory();
				}

				return _webAppRootDirectory;
			}
			set => _webAppRootDirectory = value;
		}

		/// <summary>
		/// Last path segment, e.g. "C:\sites\shop" gives "shop"; WebRootDirectory must be set,
		/// since DirectoryInfo rejects null.
		/// </summary>
		public string WebRootName => new DirectoryInfo(WebRootDirectory).Name;

		public string ConnectionStringsPath {
			get { return Path.Combine(WebRootDirectory, SiteLayout.ConnectionStringsFileName); }
		}

		/// <summary>
		/// Path to web config file.
		/// </summary>
		public string WebConfigFilePath {
			get { return Path.Combine(WebRootDirectory, WebConfigFileName); }
		}

		/// <summary>
		/// Xml root element of web config file.
		/// </summary>
		public XmlNode WebConfig {
			get {
				// Each read reloads and parses the file, so callers get a fresh document and
				// changes to the returned node are not written back.
				ValidateConfigPath();
				var configDocument = new XmlDocument();
				configDocument.Load(WebConfigFilePath);
				return configDocument.DocumentElement;
			}
		}

		private void ValidateConfigPath() {
			if (!File.Exists(WebConfigFilePath)) {
				throw new FileNotFoundException("Can't find web config file", WebConfigFilePath);
			}
		}

		/// <summary>
		/// Created once from the app root and application type on first access; later changes to
		/// either do not rebuild it.
		/// </summary>
		public IWorkspaceConsole WorkspaceConsole =>
			_workspaceConsole ?? (_workspaceConsole = BaseWorkspaceConsole.CreateWorkspaceConsole(
				WebAppRootDirectory, ApplicationType));

		public string WCConnectionTimeout { get; set; }

		public virtual ApplicationType ApplicationType { get; set; }

		public HostingType HostingType { get; set; }

		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		#endregion

		/// <summary>
		/// Copies every setting from the resolved environment as given, nulls included; only
		/// HostingType must be resolved, or construction fails.
		/// </summary>
		protected BaseSiteInfo(ResolvedEnvironment environment) {
			if (environment is null) {
				throw new ArgumentNullException(nameof(environment));
			}

			DbEngineType = environment.DbEngineType;
			DbServer = environment.DbServer;
			Database = environment.Database;
			UserName = environment.UserName;
			Password = environment.Password;
			CurrentSchemaName = environment.CurrentSchemaName;
			ConnectionString = environment.ConnectionString;
			SiteConnectionString = environment.SiteConnectionString;
			WebRootDirectory = environment.WebRootDirectory;
			WebServer = environment.WebServer;
			SiteName = environment.SiteName;
			ApplicationPoolName = environment.ApplicationPoolName;
			IisApplicationPath = environment.IisApplicationPath;
			KestrelPorts = environment.KestrelPorts;
			WCConnectionTimeout = environment.WCConnectionTimeout;
			HostingType = environment.HostingType
				?? throw new ArgumentException(
					"The hosting type of the site is not resolved.", nameof(environment));
			// Kept apart from _version so that GetVersion can return it instead of reading the
			// assembly file.
			_siteVersion = environment.SiteVersion;
		}

		private RedisConnectionSettings ReadRedisConnection() {
			// Runs through the RedisConnection getter; the string passed to Parse is null whenever
			// the file or entry cannot be read.
			RedisConnectionSettings settings = RedisConnectionSettings.Parse(ReadRedisConnectionString());
			if (settings.HasIgnoredDatabase) {
				Logger.WriteLineWarning("Redis Cluster supports database 0 only; "
					+ "the 'db' value of the site's redis connection string is ignored.");
			}

			return settings;
		}

		/// <summary>
		/// Returns the raw connection string, or null with a warning when the file is missing, has
		/// no redis entry, or throws an XML, IO or access error; any other exception reaches the
		/// caller.
		/// </summary>
		private string ReadRedisConnectionString() {
			if (!File.Exists(ConnectionStringsPath)) {
				Logger.WriteLineWarning($"Can't find '{ConnectionStringsPath}'. Redis steps are skipped.");
				return null;
			}

			try {
				var document = new XmlDocument();
				document.Load(ConnectionStringsPath);
				XmlNode attribute = document.SelectSingleNode(RedisConnectionStringSelector);
				if (attribute == null) {
					Logger.WriteLineWarning("The 'redis' connection string is missing "
						+ $"in '{ConnectionStringsPath}'. Redis steps are skipped.");
					return null;
				}

				return attribute.Value;
			} catch (Exception error) when (
				error is XmlException || error is IOException || error is UnauthorizedAccessException) {
				Logger.WriteLineWarning(
					$"Can't read '{ConnectionStringsPath}': {error.Message}. Redis steps are skipped.");
				return null;
			}
		}

		#region Methods: Private

		private string GetVersionFilePath() {
			string binDir = GetBinDirectory();
			string versionFilePath = Path.Combine(binDir, SiteLayout.VersionAssemblyFileName);

			// A missing version assembly is an error rather than a null version, so readers of
			// Version get SiteInfoException.
			if (!File.Exists(versionFilePath)) {
				throw new SiteInfoException(versionFilePath);
			}

			return versionFilePath;
		}

		/// <summary>
		/// NetFramework gives NetFxSiteInfo and NetCore gives NetCoreSiteInfo; an unresolved (null)
		/// type is an ArgumentException and any other value a PlatformNotSupportedException.
		/// </summary>
		public static BaseSiteInfo CreateSiteInfo(ResolvedEnvironment environment) {
			if (environment is null) {
				throw new ArgumentNullException(nameof(environment));
			}

			switch (environment.ApplicationType) {
				case ApplicationType.NetFramework:
					return new NetFxSiteInfo(environment);
				case ApplicationType.NetCore:
					return new NetCoreSiteInfo(environment);
				case null:
					throw new ArgumentException(
						"The application type of the site is not resolved.", nameof(environment));
				default:
					throw new PlatformNotSupportedException(
						$"Not supported applicationType: '{environment.ApplicationType}'");
			}
		}

		#endregion

		public void ShowVersion() {
			Logger.WriteLineDebug($"Current Sellezo version: '{Version} {ApplicationType}'\n");
		}

		/// <summary>
		/// Get Sellezo site version.
		/// </summary>
		public virtual Version GetVersion() {
			// An environment-supplied version wins; otherwise the version comes from the assembly
			// name of the version file in the bin folder, read without loading the assembly.
			if (_siteVersion != null)
				return _siteVersion;

			return AssemblyName.GetAssemblyName(GetVersionFilePath())?.Version;
		}

		/// <summary>
		/// Backup web root.
		/// </summary>
		public bool Backup(string webRootDirectory, string appBackupDirectory) {
			// Copies the whole tree from the web root to the backup folder; on failure it logs the
			// message and rethrows, so false is never returned.
			try {
				Logger.WriteLineInfo($"Copying site files from '{webRootDirectory}' to '{appBackupDirectory}'");
				ExtendedFile.CopyFiles(webRootDirectory, appBackupDirectory);
				return true;
			} catch (Exception e) {
				Logger.WriteLineError("Backup failed: " + e.Message);
				throw;
			}
		}

		/// <summary>
		/// Restore web root.
		/// </summary>
		public bool Restore(string webRootDirectory, string appBackupDirectory) {
			try {
				// Copies the backup over the web root, overwriting; files present only in the web
				// root stay, because CopyFiles never deletes.
				ExtendedFile.CopyFiles(appBackupDirectory, webRootDirectory);
				return true;
			} catch (Exception e) {
				Logger.WriteLineError("Restore failed: " + e.Message);
				throw;
			}
		}

	}
}
