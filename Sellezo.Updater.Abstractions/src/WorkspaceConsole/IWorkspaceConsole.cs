/*
 * Describes the console tool the updater runs against a site: where it lives, its XML config and
 * the database and connection-string nodes read from it, its settable connection, schema, timeout
 * and remote-source settings, and the calls that prepare it, build a process start info and run it
 * with named parameters.
 */
using System.Xml;
using System.Diagnostics;
using Sellezo.Updater.Configuration;

namespace Sellezo.Updater.WorkspaceConsole;

public interface IWorkspaceConsole
{
    string WebAppRootDirectory { get; set; }
    string Directory { get; }
    string FileName { get; }
    string FilePath { get; }
    string ConfigFileName { get; }
    string ConfigFilePath { get; }
    XmlNode Config { get; }
    XmlNode DbConfigNode { get; }
    string DbEngineType { get; }
    string ConnectionStringName { get; }
    XmlNode ConnectionStringNode { get; }
    string CurrentSchemaName { get; set; }
    string LoadFromRemoteSources { get; set; }
    string ConnectionString { get; set; }
    string Timeout { get; set; }
    string WCConnectionTimeout { get; set; }
    ApplicationType ApplicationType { get; }

    ProcessStartInfo GetStartInfo(string arguments);
    void Prepare();
    bool Execute(Dictionary<string, string> parameters);
}
