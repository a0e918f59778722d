/*
 * Models one installed site for the updater. The constructor copies database, Redis, hosting and
 * path settings out of an install config, and the static CreateSiteInfo picks the .NET Framework
 * or .NET Core subclass after mapping Kestrel and WinService to NetCore and Unknown to
 * NetFramework. Subclasses supply the config file name and the app-root and bin directory layout.
 * The base class derives paths from them, reads the version from Norlelia.Common.dll in the bin
 * directory, and builds the workspace console from the app root. Version, WebAppRootDirectory and
 * WorkspaceConsole are computed on first read and cached, while WebConfig and DbRepository are
 * rebuilt on every access.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.Exceptions;
using Sellezo.Updater.Hosting;
using Sellezo.Updater.WorkspaceConsole;

namespace Sellezo.Updater
{
    public abstract class BaseSiteInfo : ISiteInfo
    {
        /// <summary>
        /// Shared by every site instance; it defaults to a logger that does nothing, so no output
        /// appears until a host assigns one.
        /// </summary>
        public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

        private const string ConnectionStringsFileName = "ConnectionStrings.config";

        private Version _version;
        private string _webAppRootDirectory;
        private IWorkspaceConsole _workspaceConsole;

        public abstract string WebConfigFileName { get; }

        public string DbServer { get; set; }
        public string Database { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string WebServer { get; set; }
        public string SiteName { get; set; }
        public string ApplicationPoolName { get; set; }
        public string KestrelPorts { get; set; }
        public string RedisServer { get; set; }
        public string RedisPort { get; set; }
        public string RedisDB { get; set; }
        public string RedisPassword { get; set; }
        public string DataCenter { get; set; }
        public string DataCenterDomain { get; set; }
        public string Product { get; set; }

        /// <summary>
        /// If GetVersion throws (missing assembly) or returns null, nothing is cached and the next
        /// read tries again.
        /// </summary>
        public Version Version => _version ??= GetVersion();
        public string VersionString => $"{Version} {ApplicationType}";
        public string Localization { get; set; }

        public string InfluxUrl { get; set; }
        public string ConnectionString { get; set; }
        public string DbEngineType { get; set; }

        /// <summary>
        /// Each access asks the factory for a new repository built from the current DbEngineType
        /// and ConnectionString.
        /// </summary>
        public IDbRepository DbRepository => DbRepositoryFactory.GetRepository(DbEngineType, ConnectionString);

        public string CurrentSchemaName { get; set; }
        public string WebRootDirectory { get; set; }

        /// <summary>
        /// Falls back to the subclass layout whenever the stored value is null, empty or
        /// whitespace, so assigning an empty string brings back the derived path on the next read.
        /// </summary>
        public string WebAppRootDirectory
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_webAppRootDirectory))
                {
                    _webAppRootDirectory = GetWebAppRootDirectory();
                }
                return _webAppRootDirectory;
            }
            set
            {
                _webAppRootDirectory = value;
            }
        }

        /// <summary>
        /// Last segment of the web root path, e.g. "D:\www\shop" gives "shop"; reading it while
        /// WebRootDirectory is null throws.
        /// </summary>
        public string WebRootName => new DirectoryInfo(WebRootDirectory).Name;
        public string ConnectionStringsPath => Path.Combine(WebRootDirectory, ConnectionStringsFileName);

        public string WebConfigFilePath => Path.Combine(WebRootDirectory, WebConfigFileName);

        /// <summary>
        /// Loads the file from disk on every read and returns its root element; the existence check
        /// first turns a missing file into FileNotFoundException carrying the path.
        /// </summary>
        public XmlNode WebConfig
        {
            get
            {
                ValidateConfigPath();
                var xmlDocument = new XmlDocument();
                xmlDocument.Load(WebConfigFilePath);
                return xmlDocument.DocumentElement;
            }
        }

        private void ValidateConfigPath()
        {
            if (!File.Exists(WebConfigFilePath))
            {
                throw new FileNotFoundException("Can't find web config file", WebConfigFilePath);
            }
        }

        /// <summary>
        /// Created once from the app root and application type; later changes to either are not
        /// picked up.
        /// </summary>
        public IWorkspaceConsole WorkspaceConsole => _workspaceConsole ??= BaseWorkspaceConsole.CreateWorkspaceConsole(WebAppRootDirectory, ApplicationType);

        public string WCConnectionTimeout { get; set; }

        public abstract string GetWebAppRootDirectory();
        public abstract string GetBinDirectory();

        public virtual ApplicationType ApplicationType { get; set; }

        public HostingType HostingType { get; set; }

        public BaseSiteInfo(IInstallConfig installConfig)
        {
            // Lowercased so the repository factory gets one spelling; an absent key that comes
            // back null throws here.
            DbEngineType = installConfig["DbEngineType"].ToLowerInvariant();
            DbServer = installConfig["DbServer"];
            Database = installConfig["Database"];
            UserName = installConfig["UserName"];
            Password = installConfig["Password"];
            CurrentSchemaName = installConfig["CurrentSchemaName"];
            ConnectionString = installConfig["ConnectionString"];
            RedisServer = installConfig["RedisServer"];
            RedisDB = installConfig["RedisDB"];
            RedisPort = installConfig["RedisPort"];
            RedisPassword = installConfig["RedisPassword"];
            WebRootDirectory = installConfig["WebRootDirectory"];
            WebServer = installConfig["WebServer"] ?? "localhost";
            // Relies on WebRootDirectory being set above; with WebRootDirectory "D:\www\shop" and
            // no Site or ApplicationPool keys, both names become "shop".
            SiteName = installConfig["Site"] ?? WebRootName;
            ApplicationPoolName = installConfig["ApplicationPool"] ?? SiteName;
            KestrelPorts = installConfig["KestrelPorts"];
            WCConnectionTimeout = installConfig["WCConnectionTimeout"];

            HostingType = installConfig.HostingType;
        }

        /// <summary>
        /// Any other value passes through unchanged, and CreateSiteInfo then rejects whatever is
        /// not NetFramework or NetCore.
        /// </summary>
        private static ApplicationType FixApplicationType(ApplicationType applicationType)
        {
            return applicationType switch {
                ApplicationType.Unknown => ApplicationType.NetFramework,
                ApplicationType.Kestrel or ApplicationType.WinService => ApplicationType.NetCore,
                _ => applicationType
            };
        }

        private string GetVersionFilePath()
        {
            const string fileName = "Norlelia.Common.dll";
            var bin = GetBinDirectory();

            var filePath = Path.Combine(bin, fileName);

            // A missing assembly is reported as SiteInfoException with the full path it looked
            // for.
            if (!File.Exists(filePath))
            {
                throw new SiteInfoException(filePath);
            }
            return filePath;
        }

        public static BaseSiteInfo CreateSiteInfo(IInstallConfig installConfig)
        {
            ApplicationType applicationType = FixApplicationType(installConfig.ApplicationType);
            BaseSiteInfo siteInfo = applicationType switch {
                ApplicationType.NetFramework => new NetFxSiteInfo(installConfig),
                ApplicationType.NetCore => new NetCoreSiteInfo(installConfig),
                _ => throw new PlatformNotSupportedException($"Not supported applicationType: '{applicationType}'"),
            };
            return siteInfo;
        }

        public void ShowVersion() => Logger.WriteLineDebug($"Current Sellezo version: '{Version} {ApplicationType}'\n");

        /// <summary>
        /// Reads only the assembly's identity metadata from the file; virtual so a subclass can
        /// take the version from elsewhere.
        /// </summary>
        public virtual Version GetVersion() => AssemblyName.GetAssemblyName(GetVersionFilePath())?.Version;

        /// <summary>
        /// Returns true on success; on failure it logs the message and rethrows, so it never
        /// returns false.
        /// </summary>
        public bool Backup(string webRootDirectory, string appBackupDirectory)
        {
            try
            {
                Logger.WriteLineInfo($"Copying site files from '{webRootDirectory}' to '{appBackupDirectory}'");
                ExtendedFile.CopyFiles(webRootDirectory, appBackupDirectory);
                return true;
            }
            catch (Exception exception)
            {
                Logger.WriteLineError("Backup failed: " + exception.Message);
                throw;
            }
        }

        /// <summary>
        /// Same contract as Backup with source and destination swapped, but nothing is logged
        /// before the copy.
        /// </summary>
        public bool Restore(string webRootDirectory, string appBackupDirectory)
        {
            try
            {
                ExtendedFile.CopyFiles(appBackupDirectory, webRootDirectory);
                return true;
            }
            catch (Exception exception)
            {
                Logger.WriteLineError("Restore failed: " + exception.Message);
                throw;
            }
        }
    }
}
