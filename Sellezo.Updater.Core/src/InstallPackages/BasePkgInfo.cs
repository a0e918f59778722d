/*
 * Describes an unpacked install package folder. The folder name gives the package version, and
 * every other location is derived from PkgPath: the zip, Temp, Log, App, App/Packages, Scenario,
 * web config and connection strings. Concrete subclasses supply only the web app root and the web
 * config file name. CreatePackageInfo picks the subclass from the application type, and the
 * workspace console is built lazily from those two values.
 */
using System;
using System.IO;
using System.Linq;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.WorkspaceConsole;

namespace Sellezo.Updater.InstallPackages;

public abstract class BasePkgInfo : IPkgInfo
{
	#region Constants: Private

	private const string ScenarioFileName = "UpdateScenario.json";

	private const string ConnectionStringsFileName = "ConnectionStrings.config";

	private const string VersionDelimiter = "_";

	#endregion

	#region Properties: public

	public Version Version { get; }

	public string PkgPath { get; set; }

	/// <summary>
	/// The first zip found is cached. When the folder has none, null is returned and the folder is
	/// searched again on the next read.
	/// </summary>
	public string ZipPath
	{
		get
		{
			if (!string.IsNullOrWhiteSpace(_zipPath))
			{
				return _zipPath;
			}
			_zipPath = Directory.GetFiles(PkgPath, "*.zip").FirstOrDefault();
			return _zipPath;
		}
	}

	public string TempDirectory => Path.Combine(PkgPath, "Temp");

	public string LogDirectory => Path.Combine(PkgPath, "Log");

	public string PkgBinariesPath => Path.Combine(PkgPath, "App");

	public string ProductPackagesPath => Path.Combine(PkgBinariesPath, "Packages");

	public string ScenarioDirectory => Path.Combine(PkgPath, "Scenario");

	public string ScenarioPath => Path.Combine(ScenarioDirectory, ScenarioFileName);

	/// <summary>
	/// The web root is the App folder, so for package folder P, WebConfigPath is
	/// P/App/&lt;WebConfigFileName&gt;.
	/// </summary>
	public string WebRootDirectory => PkgBinariesPath;

	public string WebConfigPath => Path.Combine(WebRootDirectory, WebConfigFileName);

	public string ConnectionStringsPath => Path.Combine(WebRootDirectory, ConnectionStringsFileName);

	public abstract string WebAppRootDirectory { get; }

	public abstract string WebConfigFileName { get; }

	/// <summary>
	/// Built on first access and then kept, so setting ApplicationType afterwards does not change
	/// the console.
	/// </summary>
	public IWorkspaceConsole WorkspaceConsole =>
		_workspaceConsole ??= BaseWorkspaceConsole.CreateWorkspaceConsole(WebAppRootDirectory, ApplicationType);

	public ApplicationType ApplicationType { get; set; }

	#endregion

	#region Fields

	private string _zipPath;
	private IWorkspaceConsole _workspaceConsole;

	#endregion

	#region Constructors: Public

	public BasePkgInfo(string directory)
	{
		PkgPath = directory;
		// A folder name that is not a version throws here, so no package object is created for it.
		Version = GetVersionFromDirectory(directory);
	}

	private static Version GetVersionFromDirectory(string path)
	{
		var directoryInfo = new DirectoryInfo(path);
		var directoryName = directoryInfo.Name;
		// Underscores become dots before parsing, so "8_1_0" parses as 8.1.0, while a single
		// component such as "8" does not parse and throws.
		if (!Version.TryParse(directoryName.Replace(VersionDelimiter, "."), out var version))
		{
			var msg = $"Incorrect install package directory name '{directoryName}'" +
					   $"\nDirectory name should be like '8{VersionDelimiter}%MajorVersion%{VersionDelimiter}%MinorVersion%'";
			throw new InvalidCastException(msg);
		}

		return version;
	}

	public static BasePkgInfo CreatePackageInfo(string path, ApplicationType applicationType)
	{
		switch (applicationType)
		{
			// Both .NET Framework values share one package type, and any other value throws.
			case ApplicationType.NetFramework:
			case ApplicationType.NetFx:
				return new NetFxPkgInfo(path);
			case ApplicationType.NetCore:
				return new NetCorePkgInfo(path);
			default:
				throw new PlatformNotSupportedException($"Not supported applicationType: '{applicationType}'");
		}
	}

	#endregion
}
