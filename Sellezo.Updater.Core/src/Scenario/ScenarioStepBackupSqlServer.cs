/*
 * Runs a database backup step through the inherited SQL Server repository, passing the scenario's
 * BackupPath parameter as the repository's DbDirectory and Frequency unchanged.
 */
using System.Collections.Generic;
using System.Text.Json;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepBackupSqlServer : ScenarioStepInvokeSql
{
	public override string OperationName => "Backup SqlServer";

	public ScenarioStepBackupSqlServer(JsonElement step, BaseSiteInfo siteInfo, BasePkgInfo pkgInfo)
		: base(step, siteInfo, pkgInfo) { }

	protected override bool ExecuteInternal()
	{
		var backupParameters = new Dictionary<string, string>
			{
				{ "DbDirectory", GetParameter("BackupPath") },
				{ "Frequency", GetParameter("Frequency") }
			};
		return Repository.Backup(backupParameters);
	}
}
