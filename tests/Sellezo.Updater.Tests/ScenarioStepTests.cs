using System.IO.Compression;
using Sellezo.Updater.Tests.Support;
using Xunit;

namespace Sellezo.Updater.Tests;

public class ScenarioStepTests
{
	private const string Types = "\"CopyFile\",\"CopyConfigurationFile\",\"RemoveFile\",\"BackupClientStaticContent\",\"RestoreClientStaticContent\",\"ReplaceMacros\",\"FormatMacros\",\"InvokePostgreSql\",\"BackupPostgreSql\",\"PowerShell\",\"WorkspaceConsole\",\"InvokeSql\",\"BackupSqlServer\",\"InvokeOracleSql\",\"BackupOracle\",\"Bogus\"";

	/// <summary>Makes the site and
	/// the 8_1_0 package: the site's files with <paramref name="change"/> applied, and the scenario.</summary>
	private static (SiteFixture Site, string Scenario) Setup(string scenario, Action<string> change = null)
	{
		var site = new SiteFixture(true, redisDb: 4);
		string package = Path.Combine(site.WorkDirectory, "InstallPackages", "8_1_0"), app = Path.Combine(site.Root, "app");
		UpdaterProcess.Copy(site.WebRoot, app);
		change?.Invoke(app);
		Directory.CreateDirectory(Path.Combine(package, "Scenario"));
		ZipFile.CreateFromDirectory(app, Path.Combine(package, "site.zip"));
		File.WriteAllText(Path.Combine(package, "Scenario", "UpdateScenario.json"), scenario);
		site.WriteAppSettings($$$"""{"AllowedStepTypes":[{{{Types}}}],"features":{"UseInstallPackageNativeTemplate":"true","UseInstallPackageTemplateValues":"true"}}""");
		return (site, Path.Combine(package, "Scenario"));
	}

	[Fact]
	public void Update_applies_every_step_type()
	{
		string customConfig = Path.Combine(UpdaterProcess.BaseDirectory, "config", "customConfig.json"), shipped = File.ReadAllText(customConfig);
		string root = UpdaterProcess.NewDirectory();
		var (site, scenario) = Setup($$$$"""
			{"Parameters":[{"Name":"Greeting","Value":"hello"},{"Name":"Combined","Value":{"Type":"InvokePostgreSql","Params":{"FileName":"${UpdateScenarioDirectory}/combined.sql"}}}],
			"Steps":[
			{"Type":"BackupClientStaticContent"},
			{"Type":"CopyFile","Params":{"Path":"${PkgBinariesPath}","Mask":"*"}},
			{"Type":"CopyFile","Params":{"Path":"${UpdateScenarioDirectory}/extra.txt"}},
			{"Type":"CopyConfigurationFile","Params":{"Path":"${UpdateScenarioDirectory}/confbin","Mask":"*.config"}},
			{"Type":"RemoveFile","Params":{"Mask":"*.tmp"}},
			{"Type":"RestoreClientStaticContent"},
			{"Type":"ReplaceMacros","Params":{"Path":"${WebRootDirectory}/macros","Mask":"*.txt","Macros":{"%X%":"replaced"}}},
			{"Type":"FormatMacros","Params":{"File":"conf/app.config","Macros":{"%Y%":"formatted"}}},
			{"Type":"InvokePostgreSql","Params":{"SQLCommand":"CREATE TABLE steps (v text); INSERT INTO steps VALUES ('${Greeting}'), ('${Combined}')"},"Condition":"${NotExtendProduct}","Environment":["onsite"]},
			{"Type":"InvokePostgreSql","Params":{"FileName":"${UpdateScenarioDirectory}/insert.sql","TimeOut":"30"}},
			{"Type":"InvokePostgreSql","Params":{"SQLCommand":"INSERT INTO steps VALUES ('condition')"},"Condition":"false"},
			{"Type":"InvokePostgreSql","Params":{"SQLCommand":"INSERT INTO steps VALUES ('environment')"},"Environment":["cloud"]},
			{"Type":"BackupPostgreSql","Params":{"BackupPath":"{{{{root}}}}/db"}},
			{"Type":"PowerShell","Params":{"FileName":"${UpdateScenarioDirectory}/script.ps1","FunctionName":"Write-Marker","Arguments":["{{{{root}}}}/ps.txt","${Greeting}"]}},
			{"Type":"WorkspaceConsole","Params":{"operation":"InstallFromRepository"},"WCTimeout":"600"},
			{"Type":"InvokeSql","Params":{"SQLCommand":"SELECT 1"},"ErrorAction":"Ignore"},
			{"Type":"BackupSqlServer","Params":{"BackupPath":"{{{{root}}}}/mssql"},"ErrorAction":"Ignore"},
			{"Type":"InvokeOracleSql","Params":{"SQLCommand":"SELECT 1 FROM dual"},"ErrorAction":"Ignore"},
			{"Type":"BackupOracle"}]}
			""", app =>
		{
			File.WriteAllText(Path.Combine(app, "client.config"), "<configuration><add key=\"Mode\" value=\"default\" /></configuration>");
			Directory.CreateDirectory(Path.Combine(app, "Certificates"));
			File.WriteAllText(Path.Combine(app, "Certificates", "client.pem"), "package");
			File.WriteAllText(Path.Combine(app, "new.txt"), "new");
		});
		string web = site.WebRoot;
		File.WriteAllText(Path.Combine(web, "client.config"), "<configuration><add key=\"Mode\" value=\"custom\" /></configuration>");
		Directory.CreateDirectory(Path.Combine(web, "Certificates"));
		File.WriteAllText(Path.Combine(web, "Certificates", "client.pem"), "client");
		File.WriteAllText(Path.Combine(web, "old.tmp"), "");
		Directory.CreateDirectory(Path.Combine(web, "macros"));
		File.WriteAllText(Path.Combine(web, "macros", "a.txt"), "%X% %x%");
		File.WriteAllText(Path.Combine(web, "macros", "b.log"), "%X%");
		Directory.CreateDirectory(Path.Combine(web, "conf"));
		File.WriteAllText(Path.Combine(web, "conf", "app.config"), "<a>%Y%</a>");
		File.WriteAllText(Path.Combine(scenario, "combined.sql"), "SELECT '${Greeting}' || ' world'");
		File.WriteAllText(Path.Combine(scenario, "insert.sql"), "INSERT INTO steps VALUES ('file')");
		File.WriteAllText(Path.Combine(scenario, "extra.txt"), "extra");
		File.WriteAllText(Path.Combine(scenario, "script.ps1"), "function Write-Marker($path, $text) { Set-Content -Path $path -Value $text }");
		Directory.CreateDirectory(Path.Combine(scenario, "confbin"));
		File.WriteAllText(Path.Combine(scenario, "confbin", "x.config"), "");
		File.WriteAllText(Path.Combine(scenario, "confbin", "y.txt"), "");
		File.WriteAllText(customConfig, """[{"Source":"${WebRootDirectory}/client.config","XPath":"/configuration/add[@key=\"Mode\"]/@value","Kind":"XAttribute"},{"Source":"${WebRootDirectory}/client.config","XPath":"configuration/extra/@value","Kind":"XAttribute","Value":"kept"}]""");
		try
		{
			var (exitCode, output) = site.Run("update", "-s");

			Assert.True(exitCode == 0, output);
			Assert.Equal("new", File.ReadAllText(Path.Combine(web, "new.txt")));
			Assert.Equal("extra", File.ReadAllText(Path.Combine(web, "extra.txt")));
			Assert.Equal(["x.config"], Directory.GetFiles(Path.Combine(web, "conf", "bin")).Select(Path.GetFileName));
			Assert.False(File.Exists(Path.Combine(web, "old.tmp")));
			Assert.Equal("client", File.ReadAllText(Path.Combine(web, "Certificates", "client.pem")));
			Assert.Contains("<configuration>\n  <add key=\"Mode\" value=\"custom\" />\n  <extra value=\"kept\" />", File.ReadAllText(Path.Combine(web, "client.config")).ReplaceLineEndings("\n"));
			Assert.Equal("replaced replaced", File.ReadAllText(Path.Combine(web, "macros", "a.txt")));
			Assert.Equal("%X%", File.ReadAllText(Path.Combine(web, "macros", "b.log")));
			Assert.Equal("<a>formatted</a>", File.ReadAllText(Path.Combine(web, "conf", "app.config")));
			Assert.Equal("hello\nhello world\nfile", site.Psql("SELECT v FROM steps"));
			Assert.Single(Directory.GetFiles(Path.Combine(root, "db"), site.DatabaseName + "-*.backup"));
			Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "ps.txt")).Trim());
			Assert.Contains("operation=InstallFromRepository", output);
			Assert.Contains("Keyword not supported: 'port'", output);
			Assert.Contains("ORA-50008", output);
			Assert.Contains("Now, this function is not implemented", output);
		}
		finally
		{
			File.WriteAllText(customConfig, shipped);
			site.DropDatabase();
		}
	}

	[Theory]
	[InlineData("""{"Type":"Bogus"}""", "Unsupported scenario step: Bogus", false)]
	[InlineData("""{"Type":"PowerShell","Params":{"FunctionName":"F"}}""", "Value cannot be null. (Parameter 'path')", false)]
	[InlineData("""{"Type":"InvokeSql","Condition":"maybe"}""", "Can't parse Condition value [maybe]", false)]
	[InlineData("""{"Type":"InvokeSql","Params":{"SQLCommand":"SELECT 1"},"ErrorAction":"Stop"}""", "Keyword not supported: 'port'", false)]
	[InlineData("""{"Type":"InvokeSql","Params":{"SQLCommand":"SELECT 1"},"ErrorAction":"Continue"}""", "Keyword not supported: 'port'", true)]
	public void Update_fails_on_a_bad_step(string step, string message, bool nextRuns)
	{
		var (site, _) = Setup($$$"""{"Steps":[{{{step}}},{"Type":"WorkspaceConsole","Params":{"operation":"Next"}}]}""");
		try
		{
			var (exitCode, output) = site.Run("update", "-s");

			Assert.Equal(1, exitCode);
			Assert.Contains(message, output);
			Assert.Equal(nextRuns, output.Contains("operation=Next"));
		}
		finally
		{
			site.DropDatabase();
		}
	}
}
