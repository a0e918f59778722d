/*
 * Loads one install package per subdirectory of the packages path, sorted ascending by package
 * version, and runs them in that order. Execute prints, validates and runs each package's
 * scenario, and it stops at the first package whose scenario fails. CollectLogs asks every package
 * to copy its logs to the same destination.
 */
namespace Sellezo.Updater.InstallPackages;

using Exceptions;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


public class InstallPackageList : List<IInstallPackage>, Common.ILogCollector
{
	public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
	
	public InstallPackageList(string installPackagesPath, ISiteInfo siteInfo)
	{
		LoadInstallPackageList(installPackagesPath, siteInfo);
	}

	/// <summary>
	/// Throws when the directory is missing or has no subdirectories. A subdirectory whose package
	/// cannot be built stops the whole load.
	/// </summary>
	private void LoadInstallPackageList(string installPackagesPath, ISiteInfo siteInfo)
	{
		if (!Directory.Exists(installPackagesPath))
		{
			throw new InstallPackagesPathException(installPackagesPath);
		}

		var installPackages = Directory.GetDirectories(installPackagesPath)
			.Select(path => new InstallPackage(siteInfo, path))
			.OrderBy(installPackage => installPackage.PkgInfo.Version);
		
		if (!installPackages.Any())
		{
			throw new InstallPackagesCountException(installPackagesPath);
		}
		
		AddRange(installPackages);
	}

	public bool Execute()
	{
		// All short-circuits, so after a false result the later, higher-version packages are not
		// printed, validated or executed.
		return this.All(installPackage =>
		{
			installPackage.PrintInfo();
            
			installPackage.Validate();
			var result = installPackage.ExecuteScenario();
            
			installPackage.PrintResult(result);
			return result;
		});
	}
	
	public void CollectLogs(string destinationPath)
	{
		Logger.WriteLineInfo("Version logs:");
		// The cast with ! requires every package to implement ILogCollector.
		ForEach(installPackage =>
		{
			(installPackage as Common.ILogCollector)!.CollectLogs(destinationPath);
		});
		Logger.WriteLineInfo("");
	}
}
