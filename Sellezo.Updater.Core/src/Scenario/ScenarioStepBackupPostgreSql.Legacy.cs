using System.Collections.Generic;
using System.Text.Json;

namespace Sellezo.Updater.Scenario
{
	public class ScenarioStepBackupPostgreSql : ScenarioStepInvokePostgreSql
	{
		public override string OperationName => "Backup PostgreSQL";
		public ScenarioStepBackupPostgreSql(JsonElement step, BaseSiteInfo siteInfo, InstallPackages.BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo) {}

		protected override bool ExecuteInternal() {
			var parameters = new Dictionary<string, string> {
				{"BackupPath", GetParameter("BackupPath")},
				{"PGOPTIONS", GetParameter("PGOPTIONS")}
			};
			bool result = Repository.Backup(parameters);
			return result;
		}
	}
}
