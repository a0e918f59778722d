/*
 * Makes the database scenario step work against SQL Server: one MsSqlDbRepository is created on
 * first use from the base step's connection string and timeout, then reused.
 */
using System.Data.Common;
using System.Text.Json;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepInvokeSql : ScenarioStepInvokeDb
{
	protected override BaseDbRepository Repository =>
		_repository ??= new MsSqlDbRepository(_connectionString, _timeOut);
	private MsSqlDbRepository _repository;

	public ScenarioStepInvokeSql(JsonElement step, BaseSiteInfo siteInfo, BasePkgInfo pkgInfo) : base(step, siteInfo, pkgInfo)
	{
	}
}
