/*
 * Declares four updater commands, each run without arguments and returning an int result.
 */
using Sellezo.Updater.Configuration;
using Sellezo.Updater.InstallPackages.Validator;
using Sellezo.Updater.WorkspaceConsole;

namespace Sellezo.Updater.Common;

public interface IUpdateOrchestrator
{
	int RunUpdate();

	int RunDownloader();

	int ViewChangelog();

	int RemoveRollbackMarker();
}
