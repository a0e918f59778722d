/*
 * Describes an installed site as the updater sees it: database connection, credentials and engine
 * type, the repository that runs its scripts, the cache connection, the web server with IIS or
 * Kestrel details, the web root and config, and the version and application type. It also exposes
 * the workspace console bound to the site, shows the version, and backs up or restores a web root
 * to a backup directory.
 */
using Sellezo.Updater.Configuration;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.Hosting;
using Sellezo.Updater.WorkspaceConsole;
using System.Xml;

namespace Sellezo.Updater
{
    public interface ISiteInfo
    {
        string ConnectionString { get; set; }
        /// <summary>
        /// Read-only, unlike ConnectionString, so callers cannot assign it.
        /// </summary>
        string SiteConnectionString { get; }
        string ConnectionStringsPath { get; }
        string CurrentSchemaName { get; set; }
        string Database { get; set; }
        string DataCenter { get; set; }
        string DataCenterDomain { get; set; }
        string DbEngineType { get; set; }
        /// <summary>
        /// Its script-only overloads let callers run SQL without passing a connection string.
        /// </summary>
        IDbRepository DbRepository { get; }
        string DbServer { get; set; }
        string InfluxUrl { get; set; }
        string Localization { get; set; }
        string Password { get; set; }
        string Product { get; set; }
        /// <summary>
        /// Check IsSupported before use, because a None or Sentinel topology is reported as
        /// unsupported.
        /// </summary>
        RedisConnectionSettings RedisConnection { get; }
        string WebServer { get; set; }
        string SiteName { get; set; }
        string ApplicationPoolName { get; set; }
        string IisApplicationPath { get; }
        string KestrelPorts { get; set; }
        string UserName { get; set; }
        Version Version { get; }
        string VersionString { get; }
        string WebAppRootDirectory { get; set; }
        string WebConfigFileName { get; }
        string WebConfigFilePath { get; }
        XmlNode WebConfig { get; }
        string WebRootDirectory { get; set; }
        string WebRootName { get; }
        IWorkspaceConsole WorkspaceConsole { get; }
        string WCConnectionTimeout { get; set; }
        ApplicationType ApplicationType { get; set; }
        HostingType HostingType { get; set; }
        void ShowVersion();
        /// <summary>
        /// Backup and Restore return a success flag, which the caller must check.
        /// </summary>
        bool Backup(string webRootDirectory, string appBackupDirectory);
        bool Restore(string webRootDirectory, string appBackupDirectory);
    }
}
