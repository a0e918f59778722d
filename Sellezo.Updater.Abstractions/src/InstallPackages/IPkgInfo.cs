/*
 * Describes an update package on disk: its version, the package, zip, temp, log, binary, scenario
 * and web paths, the workspace console that acts on the site, and the application type. Only
 * PkgPath and ApplicationType can be set by callers.
 */
using Sellezo.Updater.Configuration;
using Sellezo.Updater.WorkspaceConsole;
using Version = System.Version;

namespace Sellezo.Updater.InstallPackages
{
    public interface IPkgInfo
    {
        Version Version { get; }
        string PkgPath { get; set; }
        string ZipPath { get; }
        string TempDirectory { get; }
        string LogDirectory { get; }
        string PkgBinariesPath { get; }
        string ProductPackagesPath { get; }
        string ScenarioDirectory { get; }
        string ScenarioPath { get; }
        string WebRootDirectory { get; }
        string WebAppRootDirectory { get; }
        string WebConfigFileName { get; }
        string WebConfigPath { get; }
        string ConnectionStringsPath { get; }
        IWorkspaceConsole WorkspaceConsole { get; }
        ApplicationType ApplicationType { get; set; }
    }
}
