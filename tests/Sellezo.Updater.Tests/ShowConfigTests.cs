using Sellezo.Updater.Tests.Support;
using Xunit;

namespace Sellezo.Updater.Tests;

public class ShowConfigTests
{
	[Theory]
	[InlineData("show-config")]
	[InlineData("--show-config")]
	public void CompleteSiteResolvesEveryValue(string verb)
	{
		var site = new SiteFixture();
		var (exitCode, _) = site.Run(verb, "-s");
		string log = site.Log;
		Assert.Equal(0, exitCode);
		Assert.Contains("ApplicationType | NetCore | Site |", log);
		Assert.Contains("Version | 8.0.0 | Site |", log);
		Assert.Contains("DbEngineType | postgresql | Site |", log);
		Assert.Contains($"ConnectionString | server=127.0.0.1;port=5432;database={site.DatabaseName};user id=****;password=**** | Site |", log);
		Assert.Contains("CurrentSchemaName | public | Site |", log);
		Assert.Contains($"KestrelPorts | {site.Port} | Site |", log);
		Assert.Contains("WorkDirectory | " + site.WorkDirectory + " | Config | sellezo.json", log);
		Assert.Contains("HubPassword | **** | Config | sellezo.json", log);
		Assert.Contains("Every setting is resolved; nothing was changed.", log);
	}

	[Fact]
	public void ConfiguredEngineAndVersionOverrideTheSite()
	{
		var site = new SiteFixture();
		site.SellezoJson["DbEngineType"] = "PostgreSQL";
		site.SellezoJson["Version"] = "8.1.0";
		var (exitCode, _) = site.Run("show-config", "-s");
		Assert.Equal(0, exitCode);
		Assert.Contains("Version | 8.1.0 | Config | sellezo.json (the site: 8.0.0)", site.Log);
		Assert.Contains("DbEngineType | postgresql | Config | sellezo.json", site.Log);
	}

	[Fact]
	public void MissingSellezoJsonIsAnError()
	{
		var site = new SiteFixture();
		var (exitCode, output) = UpdaterProcess.Run(site.WorkingDirectory, "show-config", "-s");
		Assert.Equal(1, exitCode);
		Assert.Contains("Install config file is not exists", output);
	}

	[Fact]
	public void SiteWithoutHostListsTheProblemAndRemedy()
	{
		var site = new SiteFixture();
		File.Delete(Path.Combine(site.WebRoot, "Norlelia.WebHost.dll"));
		var (exitCode, _) = site.Run("show-config", "-s");
		Assert.Equal(1, exitCode);
		Assert.Contains($"ApplicationType: '{site.WebRoot}' contains neither 'Norlelia.WebHost.dll' (.NET) nor 'Norlelia.WebApp' (.NET Framework)", site.Log);
		Assert.Contains("Point 'WebRootDirectory' in sellezo.json at the root directory of the site.", site.Log);
		Assert.DoesNotContain("Every setting is resolved", site.Log);
	}
}
