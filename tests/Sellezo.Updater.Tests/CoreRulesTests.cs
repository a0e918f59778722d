using System.Text.Json;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.Scenario;
using Sellezo.Updater.SiteEnvironment;
using Sellezo.Updater.Tests.Support;
using Xunit;

namespace Sellezo.Updater.Tests;

public class CoreRulesTests
{
	[Theory]
	[InlineData("Host=db1;Port=5433;Database=shop;Username=u;Password=p", DbEngineType.PostgreSql, "db1|shop|u|p", "database 'shop' on 'db1:5433'")]
	[InlineData("Server=db1;Database=shop;User ID=u;Password=p", DbEngineType.PostgreSql, "db1|shop|u|p", "database 'shop' on 'db1:5432'")]
	[InlineData("Data Source=sql1;Initial Catalog=shop;UID=u;PWD=p", DbEngineType.MsSql, "sql1|shop|u|p", "database 'shop' on 'sql1'")]
	[InlineData("Data Source=orcl;User Id=shop;Password=p", DbEngineType.Oracle, "orcl|shop|shop|p", "database 'shop' on 'orcl'")]
	[InlineData("Host=a,b;Database=shop", DbEngineType.PostgreSql, "a,b|shop||", "it names several servers: 'a,b'")]
	[InlineData("Server=sql1", DbEngineType.AzureSql, "sql1|||", "it names no database")]
	[InlineData("Host=db1;Bogus=1", DbEngineType.PostgreSql, "|||", null)]
	public void DbConnectionPartsParse(string connectionString, DbEngineType engine, string parts, string? target)
	{
		var parsed = DbConnectionParts.Parse(connectionString, engine);
		Assert.Equal(parts, $"{parsed.DbServer}|{parsed.Database}|{parsed.UserName}|{parsed.Password}");
		Assert.Equal(target?.StartsWith("database") == true, parsed.HasTarget);
		if (target != null) Assert.Equal(target, parsed.Target);
	}

	[Theory]
	[InlineData("Server=DB1;Port=5432;Database=SHOP;User ID=b;Password=x", true)]
	[InlineData("Host=db1;Port=5433;Database=shop;Username=a", false)]
	[InlineData("Host=db1;Database=other;Username=a", false)]
	[InlineData("Database=shop;Username=a", false)]
	public void DbConnectionPartsSameDatabase(string other, bool same) =>
		Assert.Equal(same, DbConnectionParts.Parse("Host=db1;Database=shop;Username=a;Password=p", DbEngineType.PostgreSql)
			.PointsAtSameDatabase(DbConnectionParts.Parse(other, DbEngineType.PostgreSql)));

	[Theory]
	[InlineData("Server=s;Password=secret;PWD=x;UserPassword=y;User ID=u", "server=s;password=****;pwd=****;userpassword=****;user id=u")]
	[InlineData("Server=s;Password", "****")]
	[InlineData(null, null)]
	public void DbConnectionPartsMask(string? connectionString, string? masked) =>
		Assert.Equal(masked, DbConnectionParts.Mask(connectionString));

	[Theory]
	[InlineData(false, true, "${WebRootDirectory} x ${NAME}")]
	[InlineData(true, false, "/site x x")]
	[InlineData(true, true, "/site x ${NAME}")]
	public void MacrosApplierStrictAndCommonMacros(bool replaceCommonMacros, bool strictMatch, string expected)
	{
		string directory = UpdaterProcess.NewDirectory();
		File.WriteAllText(Path.Combine(directory, "a.config"), "${WebRootDirectory} ${name} ${NAME}");
		File.WriteAllText(Path.Combine(directory, "b.json"), "${name}");
		var common = MacrosApplier.CommonMacros;
		MacrosApplier.CommonMacros = new Dictionary<string, string> { ["${WebRootDirectory}"] = "/site", ["${name}"] = "common" };
		try
		{
			MacrosApplier.ApplyToDirectory(directory, "*.config", new Dictionary<string, string> { ["${name}"] = "x" },
				replaceCommonMacros: replaceCommonMacros, strictMatch: strictMatch);
		}
		finally
		{
			MacrosApplier.CommonMacros = common;
		}
		Assert.Equal(expected, File.ReadAllText(Path.Combine(directory, "a.config")));
		Assert.Equal("${name}", File.ReadAllText(Path.Combine(directory, "b.json")));
	}

	[Fact]
	public void ScenarioStepJsonAndEnumForms()
	{
		JsonElement step = """{"type":"CopyFile","errorAction":"ignore","Params":{"From":"a"}}""".ToJsonElement();
		Assert.Equal("CopyFile", step.GetStringIgnoreCase("Type"));
		Assert.Equal("a", step.GetJsonPropertyIgnoreCase("params").Value.GetStringIgnoreCaseOrNull("FROM"));
		Assert.Null(step.GetStringIgnoreCaseOrNull("Condition"));
		Assert.Equal(ErrorAction.Ignore, step.GetStringIgnoreCaseOrNull("ErrorAction").TryGetValue(ErrorAction.Stop));
		Assert.Equal(ErrorAction.Stop, step.GetStringIgnoreCaseOrNull("Condition").TryGetValue(ErrorAction.Stop));
		Assert.Equal(ErrorAction.Stop, "skip".TryGetValue(ErrorAction.Stop));
		Assert.Equal(DbEngineType.PostgreSql, ExtendedEnum.GetValue<DbEngineType>("postgresql"));
		Assert.ThrowsAny<NotSupportedException>(() => ExtendedEnum.GetValue<DbEngineType>("Postgre"));
		Assert.Equal("Continue|Ignore|Stop", ExtendedEnum.GetNames<ErrorAction>());
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void ResolverPrefersSellezoJsonOverSiteFiles(bool configured)
	{
		var site = new SiteFixture();
		string connectionString = $"Host=127.0.0.1;Database={site.DatabaseName};Username=other;Password=x";
		if (configured)
		{
			site.SellezoJson["Version"] = "8.1.0";
			site.SellezoJson["KestrelPorts"] = "5999";
			site.SellezoJson["ConnectionString"] = connectionString;
		}
		string path = Path.Combine(site.WorkingDirectory, "sellezo.json");
		File.WriteAllText(path, JsonSerializer.Serialize(site.SellezoJson));
		var environment = new SiteEnvironmentResolver().Resolve(new JsonInstallConfig(path));
		var origin = configured ? ValueOrigin.Config : ValueOrigin.Site;
		foreach (var row in new[] { "Version", "KestrelPorts", "ConnectionString" }.Select(key => environment.Values.Single(v => v.Key == key)))
		{
			Assert.Equal((origin, null), (row.Origin, row.Problem));
		}
		Assert.Equal(configured ? "8.1.0" : "8.0.0", environment.Version);
		Assert.Equal(configured ? "5999" : site.Port.ToString(), environment.KestrelPorts);
		Assert.Equal(configured ? connectionString : site.ConnectionString(), environment.ConnectionString);
		Assert.Equal(site.DatabaseName, environment.Database);
	}
}
