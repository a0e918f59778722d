using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sellezo.Updater.Tests.Support;
using Xunit;

namespace Sellezo.Updater.Tests;

/// <summary>The update job on a Kestrel/PostgreSQL/Redis site at 8.0.0 with one package 8_1_0.</summary>
public sealed class UpdateTests : IDisposable
{
	private readonly SiteFixture _site = new(database: true, redisDb: 3);
	private readonly HubFixture _hub = new();
	private readonly string _package;

	public UpdateTests()
	{
		File.WriteAllText(Path.Combine(_site.WebRoot, "version.txt"), "8.0.0");
		_package = Path.Combine(_site.WorkDirectory, "InstallPackages", "8_1_0");
		Directory.CreateDirectory(Path.Combine(_package, "Scenario"));
		string app = UpdaterProcess.NewDirectory();
		UpdaterProcess.Copy(_site.WebRoot, app);
		File.WriteAllText(Path.Combine(app, "version.txt"), "8.1.0");
		ZipFile.CreateFromDirectory(app, Path.Combine(_package, "site.zip"));
		Scenario("CREATE TABLE upd (id int)");
		_hub.Put("updater.txt", "1.0");
		_site.WriteAppSettings(JsonSerializer.Serialize(new { AllowedStepTypes = new[] { "InvokePostgreSql", "CopyFile" }, updaterVersion = _hub.Url + "/updater.txt" }));
		Redis("set", "updkey", "1");
	}

	private void Scenario(string sql) => File.WriteAllText(Path.Combine(_package, "Scenario", "UpdateScenario.json"),
		"{\"Steps\":[{\"Type\":\"CopyFile\",\"Params\":{\"Path\":\"${PkgBinariesPath}\",\"Mask\":\"*\"}}," +
		$"{{\"Type\":\"InvokePostgreSql\",\"Params\":{{\"SQLCommand\":\"{sql}\"}},\"ErrorAction\":\"Stop\"}}]}}");

	private void WriteSellezoJson() => File.WriteAllText(Path.Combine(_site.WorkingDirectory, "sellezo.json"), JsonSerializer.Serialize(_site.SellezoJson));

	private (int ExitCode, string Output) Run(params string[] args)
	{
		WriteSellezoJson();
		return UpdaterProcess.Run(_site.WorkingDirectory, _hub.Environment, args);
	}

	private static string Tool(string file, params string[] args)
	{
		using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
		string output = process.StandardOutput.ReadToEnd().Trim();
		process.WaitForExit();
		return output;
	}

	private static string Redis(params string[] args) => Tool("redis-cli", ["-n", "3", .. args]);

	private string SiteFile => File.ReadAllText(Path.Combine(_site.WebRoot, "version.txt"));

	private void Backup() => _site.SellezoJson["Backup"] = new Dictionary<string, string>
	{
		["AppDirectory"] = Path.Combine(_site.Root, "bak", "app"), ["DbDirectory"] = Path.Combine(_site.Root, "bak", "db"), ["PGOPTIONS"] = ""
	};

	private bool SiteAnswers()
	{
		try { using var client = new TcpClient("127.0.0.1", _site.Port); return true; } catch (SocketException) { return false; }
	}

	[Theory]
	[InlineData("update", "-s")]
	[InlineData("-s")]
	[InlineData("--update", "-s")]
	[InlineData("run-update", "-s")]
	public void Update_applies_the_package(params string[] args)
	{
		var (exitCode, output) = Run(args);

		Assert.True(exitCode == 0, output);
		Assert.Equal("upd", _site.Psql("SELECT to_regclass('upd')"));
		Assert.Equal("8.1.0", SiteFile);
		Assert.Equal("0", Redis("exists", "updkey"));
		string zip = Regex.Match(output.Replace("\n", ""), @"Collecting logs to the (\S+?\.zip)").Groups[1].Value;
		using var archive = ZipFile.OpenRead(zip);
		Assert.Contains(archive.Entries, entry => entry.Name.StartsWith("UpdateExtendedLog"));
	}

	[Fact]
	public void Update_stops_and_starts_the_site_backs_up_and_collects_microservices()
	{
		string config = Path.Combine(UpdaterProcess.BaseDirectory, "config", "microservicesConfig.json");
		string shipped = File.ReadAllText(config);
		// A service that answers, one that is down, and one whose URL table has no rows.
		File.WriteAllText(config, "[{\"Alias\":\"ML\",\"HelmPackageName\":\"ml\",\"SysSettingUrlCode\":\"MlUrl\"},{\"Alias\":\"Down\",\"SysSettingUrlCode\":\"DownUrl\"},{\"Alias\":\"Empty\",\"SysSettingUrlCode\":\"MLProblemType\"}]");
		_hub.Put("info", "{\"version\":\"1.2.3\"}");
		foreach (var (code, url) in new[] { ("MlUrl", _hub.Url + "/svc"), ("DownUrl", "http://127.0.0.1:1/svc") })
		{
			_site.Psql($"WITH s AS (INSERT INTO \"SysSettings\" (\"Code\") VALUES ('{code}') RETURNING \"Id\") INSERT INTO \"SysSettingsValue\" (\"SysSettingsId\", \"TextValue\") SELECT \"Id\", '{url}' FROM s");
		}
		_site.Psql("CREATE TABLE \"MLProblemType\" (\"ServiceUrl\" text)");
		Backup();
		using var site = Process.Start(new ProcessStartInfo("dotnet", ["Norlelia.WebHost.dll"]) { WorkingDirectory = _site.WebRoot, RedirectStandardOutput = true })!;
		try
		{
			Assert.True(SpinWait.SpinUntil(SiteAnswers, 20000));

			var (exitCode, output) = Run("update", "-s", "features:ManageHosting=true", "features:ForceBackup=true", "features:CollectMicroservicesStates=true");

			Assert.True(exitCode == 0, output);
			Assert.True(site.HasExited);
			Assert.True(SpinWait.SpinUntil(SiteAnswers, 20000));
			Assert.Equal("8.0.0", File.ReadAllText(Path.Combine(_site.Root, "bak", "app", "version.txt")));
			Assert.Single(Directory.GetFiles(Path.Combine(_site.Root, "bak", "db"), "*.backup"));
			string states = File.ReadAllText(Path.Combine(UpdaterProcess.BaseDirectory, "artifacts", "ServiceStatus.json"));
			Assert.Contains("\"Version\": \"1.2.3\"", states);
			Assert.Contains("\"Version\": \"unknown\"", states);
		}
		finally
		{
			File.WriteAllText(config, shipped);
			foreach (Match pid in Regex.Matches(Tool("ss", "-ltnpH", $"sport = :{_site.Port}"), @"pid=(\d+)"))
			{
				Process.GetProcessById(int.Parse(pid.Groups[1].Value)).Kill();
			}
		}
	}

	[Fact]
	public void Failed_step_restores_the_site_and_points_at_the_logs()
	{
		Scenario("SELECT * FROM nosuchtable");
		Backup();

		var (exitCode, output) = Run("update", "-s", "features:ForceBackup=true", "features:ForceRestore=true");

		Assert.Equal(1, exitCode);
		Assert.Matches(@"Please contact our support team and provide the logs:\S+ \S+/artifacts/logs-\d{8}T\d{6}\.zip", output.Replace("\n", ""));
		Assert.Equal("8.0.0", SiteFile);
	}

	[Theory]
	[InlineData(false, 1)]
	[InlineData(true, 0)]
	public void Outdated_updater_stops_unless_allowed(bool allow, int expected)
	{
		_hub.Put("updater.txt", "99.0");

		var (exitCode, output) = Run("update", "-s", $"features:AllowOutdatedUpdater={allow}");

		Assert.Equal(expected, exitCode);
		Assert.Contains("Updater version is outdated.", output);
	}

	[Fact]
	public void Nothing_newer_leaves_the_site_as_it_is()
	{
		Directory.Delete(Path.GetDirectoryName(_package)!, true);
		_hub.Put("versions.json", "[\"7.18.0\",\"8.0.0\"]");
		foreach (var (key, value) in new[] { ("Product", "Sales"), ("Locale", "ENU"), ("HubUser", HubFixture.User), ("HubPassword", HubFixture.Password), ("VersionsUrl", _hub.Url + "/versions.json") })
		{
			_site.SellezoJson[key] = value;
		}

		var (exitCode, output) = Run("update", "-s", $"downloader:HubReleasesUrl={_hub.Url}/releases",
			$"downloader:DeliveryUrl={_hub.Url}/delivery", $"downloader:ResKitUrl={_hub.Url}/reskit");

		Assert.Equal(0, exitCode);
		Assert.Contains("The site is already up to date; nothing was changed.", output);
	}

	[Fact]
	public void Ctrl_C_during_the_update_reminds_to_roll_back()
	{
		Scenario("SELECT pg_sleep(30)");
		WriteSellezoJson();
		var start = new ProcessStartInfo("dotnet", [Path.Combine(UpdaterProcess.BaseDirectory, "Sellezo.Updater.dll"), "update", "-s"])
			{ WorkingDirectory = _site.WorkingDirectory, RedirectStandardOutput = true };
		start.Environment["SSL_CERT_FILE"] = _hub.CertificatePath;
		using var process = Process.Start(start)!;
		string? line;
		while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Processing step 'invoke DB query'"))
		{
		}
		Tool("kill", "-INT", process.Id.ToString());
		string output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();

		Assert.Equal(1, process.ExitCode);
		Assert.Single(Regex.Matches(output, "Reminder: roll back all changes before restarting the update process."));
	}

	public void Dispose()
	{
		_hub.Dispose();
		_site.DropDatabase();
	}
}
