/*
 * A PostgreSQL backup step: it passes two of its configured parameters to the PostgreSQL
 * repository's Backup and reports that call's result as the step outcome.
 */
using System.Collections.Generic;

namespace Sellezo.Updater.Scenario;

/// <summary>
/// Represents a scenario step that performs a backup of a PostgreSQL database using PostgreSQL-specific commands.
/// </summary>
public class ScenarioStepBackupPostgreSql(
	System.Text.Json.JsonElement step,
	BaseSiteInfo siteInfo,
	InstallPackages.BasePkgInfo pkgInfo)
	: ScenarioStepInvokePostgreSql(step, siteInfo, pkgInfo)
{
	/// <summary>
	/// Gets the name of the operation for this scenario step.
	/// </summary>
	public override string OperationName => "Backup PostgreSQL";

	/// <summary>
	/// Executes the backup operation using PostgreSQL-specific commands.
	/// </summary>
	/// <returns>True if the backup operation succeeds; otherwise, false.</returns>
	protected override bool ExecuteInternal()
	{
		// GetParameter returns null for a parameter that is not configured, so either value can be
		// null when it reaches Backup.
		Dictionary<string, string> properties = new()
		{
			["DbDirectory"] = GetParameter("BackupPath"),
			["PGOPTIONS"] = GetParameter("PGOPTIONS")
		};

		// Repository creates the PostgreSQL repository on first use, so a connection problem
		// surfaces here and is recorded as a failed Result by Execute.
		return Repository.Backup(properties);
	}
}
