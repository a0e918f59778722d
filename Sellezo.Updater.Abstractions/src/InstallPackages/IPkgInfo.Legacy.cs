using System;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.WorkspaceConsole;

namespace Sellezo.Updater.InstallPackages;

public interface IPkgInfo
{
	/// <summary>
	/// Current package version.
	/// </summary>
	Version Version { get; }

	/// <summary>
	/// Package directory path.
	/// </summary>
	string PkgPath { get; set; }

	/// <summary>
	/// Source package zip file path.
	/// </summary>
	string ZipPath { get; }

	/// <summary>
	/// Directory path for temporary files.
	/// </summary>
	string TempDirectory { get; }

	/// <summary>
	/// Directory path for log files.
	/// </summary>
	string LogDirectory { get; }

	/// <summary>
	/// Directory path for package binaries files.
	/// </summary>
	string PkgBinariesPath { get; }

	/// <summary>
	/// Directory path for product package files.
	/// </summary>
	string ProductPackagesPath { get; }

	/// <summary>
	/// Directory path for package scenario.
	/// </summary>
	string ScenarioDirectory { get; }

	/// <summary>
	/// Package scenario file.
	/// </summary>
	string ScenarioPath { get; }

	/// <summary>
	/// Web root directory path.
	/// </summary>
	string WebRootDirectory { get; }

	/// <summary>
	/// Web application root directory path.
	/// </summary>
	string WebAppRootDirectory { get; }

	/// <summary>
	/// WebConfigFileName file name.
	/// </summary>
	string WebConfigFileName { get; }

	/// <summary>
	/// File path to the WebConfigFileName file.
	/// </summary>
	string WebConfigPath { get; }

	/// <summary>
	/// Gets the path of the file containing the connection string.
	/// </summary>
	string ConnectionStringsPath { get; }

	/// <summary>
	/// Gets the workspace console.
	/// </summary>
	IWorkspaceConsole WorkspaceConsole { get; }

	ApplicationType ApplicationType { get; set; }
}
