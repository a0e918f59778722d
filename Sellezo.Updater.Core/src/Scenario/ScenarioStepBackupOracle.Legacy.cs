using System.Text.Json;

namespace Sellezo.Updater.Scenario
{
	public class ScenarioStepBackupOracle : ScenarioStepInvokeOracleSql
	{
		public override string OperationName => "Backup Oracle";

		public ScenarioStepBackupOracle(JsonElement step, BaseSiteInfo siteInfo, InstallPackages.BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo) {}

		protected override bool ExecuteInternal()
		{
			Logger.WriteLineInfo("Now, this function is not implemented. If you need backuping Oracle DB, please contact the developer.");
			return true;
		}
	}
}
