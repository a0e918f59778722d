/*
 * A database step bound to PostgreSQL: it supplies the repository that derived steps such as the
 * PostgreSQL backup call, built from the inherited connection string and timeout.
 */
using Sellezo.Updater.DbRepositories;

using InstallPackages = Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

/// <summary>
/// Represents a scenario step that invokes SQL commands against a PostgreSQL database.
/// </summary>
public class ScenarioStepInvokePostgreSql : ScenarioStepInvokeDb
{
	/// <summary>
	/// The repository is cached per step instance and created on the first access to Repository.
	/// </summary>
	private PostgreSqlDbRepository? _repository;

	/// <summary>
	/// Initializes a new instance of the ScenarioStepInvokePostgreSql class.
	/// </summary>
	public ScenarioStepInvokePostgreSql(
		System.Text.Json.JsonElement step,
		BaseSiteInfo siteInfo,
		InstallPackages.BasePkgInfo pkgInfo)
		: base(step, siteInfo, pkgInfo)
	{
	}

	/// <summary>
	/// Gets the PostgreSQL database repository instance, initializing it if necessary.
	/// </summary>
	protected override BaseDbRepository Repository =>
		_repository ??= new PostgreSqlDbRepository(_connectionString, _timeOut);
}
