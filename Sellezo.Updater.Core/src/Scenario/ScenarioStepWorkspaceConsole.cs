/*
 * Scenario step that runs the workspace console operation named by the step's "operation"
 * parameter. The constructor fills in the log path, destination path and auto-exit defaults only
 * where the scenario left them unset. It also resolves sourcePath and copies the step's WCTimeout
 * onto the console. Execution then passes all parameters to that console.
 */
using System;
using System.IO;
using System.Text.Json;
using Sellezo.Updater.InstallPackages;
using Sellezo.Updater.WorkspaceConsole;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepWorkspaceConsole : ScenarioStep
{
	#region Properties: Public

	public override string OperationName => Parameters["operation"];
	public IWorkspaceConsole WorkspaceConsole { get; private set; }

	#endregion

	#region Constructors: Public

	public ScenarioStepWorkspaceConsole(JsonElement step, BaseSiteInfo siteInfo, BasePkgInfo pkgInfo)
		: base(step, siteInfo, pkgInfo)
	{
		FixSourcePathParameter();
		FixParameter("logPath", PkgInfo.LogDirectory);
		FixParameter("destinationPath", PkgInfo.TempDirectory);
		FixParameter("autoExit", "true");
		WorkspaceConsole = BaseWorkspaceConsole.GetWorkspaceConsole(siteInfo, pkgInfo);
		LoadWCConnectionTimeout(step);
	}

	#endregion

	#region Methods: Private

	private void LoadWCConnectionTimeout(JsonElement step)
	{
		WorkspaceConsole.WCConnectionTimeout = ExtendedJson.GetStringIgnoreCaseOrNull(step, "WCTimeout");
	}

	private void FixParameter(string key, string value)
	{
		if (!Parameters.ContainsKey(key))
		{
			Parameters[key] = value;
		}
	}

	private void FixSourcePathParameter()
	{
		if (!Parameters.TryGetValue("sourcePath", out string sourcePath))
		{
			return;
		}
		var folders = new[] { sourcePath, PkgInfo.ProductPackagesPath };
		// The scenario's path wins if it exists, otherwise the package's App/Packages folder is
		// used; when neither exists, the parameter becomes null.
		Parameters["sourcePath"] = Array.Find(folders, Directory.Exists);
	}
	#endregion

	#region Methods: Protected

	protected override bool ExecuteInternal()
	{
		return WorkspaceConsole.Execute(Parameters);
	}

	#endregion
}
