using System.IO.Compression;
using Sellezo.Updater.Tests.Support;
using Xunit;

namespace Sellezo.Updater.Tests;

/// <summary>The CheckRollback marker row of an update, and rm-marker.</summary>
public sealed class RollbackMarkerTests : IDisposable
{
	private readonly SiteFixture _site = new(database: true, redisDb: 7);

	public RollbackMarkerTests()
	{
		_site.WriteAppSettings("""{"features":{"CheckRollback":"true"},"AllowedStepTypes":["InvokePostgreSql"]}""");
		string scenario = Path.Combine(_site.WorkDirectory, "InstallPackages", "8_1_0", "Scenario");
		Directory.CreateDirectory(scenario);
		ZipFile.CreateFromDirectory(_site.WebRoot, Path.Combine(scenario, "..", "site.zip"));
		File.WriteAllText(Path.Combine(scenario, "seen.sql"), "create table \"Seen\" as select \"Code\" from \"SysSettings\";");
		File.WriteAllText(Path.Combine(scenario, "UpdateScenario.json"),
			"""{"Steps":[{"Type":"InvokePostgreSql","Params":{"FileName":"${UpdateScenarioDirectory}/seen.sql"}}]}""");
	}

	public void Dispose() => _site.DropDatabase();

	private string Markers() => _site.Psql("select count(*) from \"SysSettings\" where \"Code\" = 'CheckRollback'");

	private void LeaveMarker() => _site.Psql("insert into \"SysSettings\" (\"Code\", \"ValueTypeName\") values ('CheckRollback', 'Boolean')");

	[Fact]
	public void UpdateHoldsTheMarkerWhileItsScenarioRuns()
	{
		var (code, output) = _site.Run("update", "-s");
		Assert.True(code == 0, output);
		Assert.Equal("CheckRollback", _site.Psql("select \"Code\" from \"Seen\""));
		Assert.Equal("0", Markers());
	}

	[Fact]
	public void LeftMarkerStopsTheUpdate()
	{
		LeaveMarker();
		var (code, output) = _site.Run("update", "-s");
		Assert.Equal(1, code);
		Assert.Contains("Application was not rolled back. Update process is terminated.", output);
		Assert.Equal("1", Markers());
	}

	[Fact]
	public void RmMarkerRemovesTheMarkerAndTheUpdateThenRuns()
	{
		LeaveMarker();
		var (code, output) = _site.Run("rm-marker", "-s");
		Assert.True(code == 0, output);
		Assert.Contains("Rollback marker removed successfully", output);
		Assert.Equal("0", Markers());
		Assert.Equal(0, _site.Run("update", "-s").ExitCode);
	}

	[Fact]
	public void RmMarkerFailsWhenTheDatabaseIsUnreachable()
	{
		_site.WriteConnectionStrings(SiteFixture.FreePort());
		var (code, output) = _site.Run("--remove-rollback-marker", "-s");
		Assert.Equal(1, code);
		Assert.Contains("Connection refused", output);
		Assert.DoesNotContain("removed successfully", output);
	}
}
