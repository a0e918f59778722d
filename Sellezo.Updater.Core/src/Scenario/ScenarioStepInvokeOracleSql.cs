/*
 * A database step bound to Oracle: it supplies the repository that the base step's operations use,
 * built from the inherited connection string and timeout.
 */
using Sellezo.Updater.DbRepositories;

namespace Sellezo.Updater.Scenario;

/// <summary>
/// Represents a scenario step that invokes SQL commands against an Oracle database.
/// </summary>
public class ScenarioStepInvokeOracleSql : ScenarioStepInvokeDb
{
	/// <summary>
	/// The repository is cached per step instance and created on the first access to Repository,
	/// not in the constructor.
	/// </summary>
	private OracleSqlDbRepository? _repository;

	/// <summary>
	/// Initializes a new instance of the ScenarioStepInvokeOracleSql class.
	/// </summary>
	public ScenarioStepInvokeOracleSql(
		System.Text.Json.JsonElement step,
		BaseSiteInfo siteInfo,
		InstallPackages.BasePkgInfo pkgInfo)
		: base(step, siteInfo, pkgInfo)
	{
	}

	/// <summary>
	/// Gets the Oracle database repository instance, initializing it if necessary.
	/// </summary>
	protected override BaseDbRepository Repository =>
		_repository ??= new OracleSqlDbRepository(_connectionString, _timeOut);
}
