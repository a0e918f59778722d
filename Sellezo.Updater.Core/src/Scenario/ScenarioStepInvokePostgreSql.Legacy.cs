using System.Text.Json;

namespace Sellezo.Updater.Scenario
{
	public class ScenarioStepInvokePostgreSql : ScenarioStepInvokeDb
	{
		private DbRepositories.PostgreSqlDbRepository _repository;

        public ScenarioStepInvokePostgreSql(JsonElement step, BaseSiteInfo siteInfo, InstallPackages.BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo) {}

		protected override DbRepositories.BaseDbRepository Repository => _repository ?? (_repository = new DbRepositories.PostgreSqlDbRepository(_connectionString, _timeOut));
	}
}
