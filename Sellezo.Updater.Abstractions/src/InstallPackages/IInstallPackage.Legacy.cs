/*
 * Pairs a package's site and package info with calls to print its info, validate it, execute its
 * scenario and print a boolean result.
 */
using Sellezo.Updater.Configuration;
using Sellezo.Updater.WorkspaceConsole;

namespace Sellezo.Updater.InstallPackages;

public interface IInstallPackage
{
	ISiteInfo SiteInfo { get; set; }

	IPkgInfo PkgInfo { get; set; }

	void PrintInfo();

	void Validate();

	bool ExecuteScenario();

	void PrintResult(bool result);
}
