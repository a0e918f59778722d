/*
 * A step registered under the Oracle backup operation name that writes an informational notice and
 * reports success. It inherits the Oracle repository setup but does not use it.
 */
namespace Sellezo.Updater.Scenario;

/// <summary>
/// Represents a scenario step that backs up an Oracle database using SQL commands.
/// </summary>
public class ScenarioStepBackupOracle(
	System.Text.Json.JsonElement step,
	BaseSiteInfo siteInfo,
	InstallPackages.BasePkgInfo pkgInfo)
	: ScenarioStepInvokeOracleSql(step, siteInfo, pkgInfo)
{
	/// <summary>
	/// Gets the name of the operation for this scenario step.
	/// </summary>
	public override string OperationName => "Backup Oracle";

	/// <summary>
	/// Reports that backing up an Oracle database is not available and completes successfully.
	/// </summary>
	protected override bool ExecuteInternal()
	{
		Logger.WriteLineInfo("Now, this function is not implemented. If you need backuping Oracle DB, please contact the developer.");

		// Returning true records a successful Result, so the step never counts as an error and the
		// scenario continues.
		return true;
	}
}
