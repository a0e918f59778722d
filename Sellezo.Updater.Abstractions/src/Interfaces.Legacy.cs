/*
 * Declares the updater's core contracts: a progress status sink, a Redis client, per-site
 * settings, a disposable command runner and a logger. ISiteInfo gathers one site's database,
 * Redis, web server, hosting and version data, exposes its database repository and workspace
 * console, and can back up or restore the web root to a backup directory.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Sellezo.Updater.Common;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.Hosting;
using Sellezo.Updater.WorkspaceConsole;

namespace Sellezo.Updater;

public interface IProgressContext
{
	void Status(string status);
}

public interface IRedisClient
{
	bool ClearRedisCache();

	string GetVersionString();

	string Ping();

	string Info();
}

public interface ISiteInfo
{
	string ConnectionString { get; set; }

	string ConnectionStringsPath { get; }

	string CurrentSchemaName { get; set; }

	string Database { get; set; }

	string DataCenter { get; set; }

	string DataCenterDomain { get; set; }

	string DbEngineType { get; set; }

	IDbRepository DbRepository { get; }

	string DbServer { get; set; }

	string InfluxUrl { get; set; }

	string Localization { get; set; }

	string Password { get; set; }

	string Product { get; set; }

	string RedisDB { get; set; }

	string RedisPassword { get; set; }

	string RedisPort { get; set; }

	string RedisServer { get; set; }

	string WebServer { get; set; }

	string SiteName { get; set; }

	string ApplicationPoolName { get; set; }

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

	bool Backup(string webRootDirectory, string appBackupDirectory);

	bool Restore(string webRootDirectory, string appBackupDirectory);
}

/// <summary>
/// Offers the same four int-returning commands as IUpdateOrchestrator but is IDisposable, so
/// whoever creates it should dispose it after the run.
/// </summary>
public interface IUpdaterCore : IDisposable
{
	int RunUpdate();

	int RunDownloader();

	int ViewChangelog();

	int RemoveRollbackMarker();
}

public interface IUpdaterLogger
{
	void WriteLineDebug(string text);

	void WriteLineInfo(string text);

	void WriteLineWarning(string text);

	void WriteLineError(string text);

	void WriteLineException(Exception ex);

	/// <summary>
	/// Receives the work as an action and hands it an IProgressContext for status text; as
	/// NoOpLogger shows, the action still has to be run even when nothing is displayed.
	/// </summary>
	void WriteLineProgressWithSpinner(Action<IProgressContext> action);

	void WriteFile(string text, string filePath);

	void RenderSystemInfo(IEnumerable<(string Property, string Value)> rows);
}
