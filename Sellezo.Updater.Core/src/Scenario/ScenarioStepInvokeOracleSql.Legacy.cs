using System.Text.Json;

namespace Sellezo.Updater.Scenario
{
	public class ScenarioStepInvokeOracleSql : ScenarioStepInvokeDb
	{
		private DbRepositories.BaseDbRepository _repository;

		public ScenarioStepInvokeOracleSql(JsonElement step, BaseSiteInfo siteInfo, InstallPackages.BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo) {}

		protected override DbRepositories.BaseDbRepository Repository => _repository ?? (_repository = new DbRepositories.OracleSqlDbRepository(_connectionString, _timeOut));
	}
}
