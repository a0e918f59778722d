/*
 * Wraps an executable configured by an XML file: it exposes the file paths, the config's database
 * and connection-string nodes and the settings read from them. It prepares the tool, builds a
 * ProcessStartInfo from an argument string, and runs it with named parameters, returning a bool.
 * CurrentSchemaName can be set but not read.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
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

	string CurrentSchemaName { set; }

	string LoadFromRemoteSources { get; set; }

	string ConnectionString { get; set; }

	string Timeout { get; set; }

	string WCConnectionTimeout { get; set; }

	ApplicationType ApplicationType { get; }

	ProcessStartInfo GetStartInfo(string arguments);

	void Prepare();

	bool Execute(Dictionary<string, string> parameters);
}
