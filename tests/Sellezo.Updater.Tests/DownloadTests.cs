using System.IO.Compression;
using System.Text.Json;
using Sellezo.Updater.Tests.Support;
using Xunit;

namespace Sellezo.Updater.Tests;

public class DownloadTests
{
	private static byte[] Zip(string entry, string text)
	{
		var stream = new MemoryStream();
		using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
		{
			using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
			writer.Write(text);
		}
		return stream.ToArray();
	}

	/// <summary>Runs download against a hub with 8.0.5, 8.1.0 and 8.1.2 for a PostgreSQL .NET site at 8.0.0.</summary>
	private static (int ExitCode, string Output, string Packages) Download(string? key, string? value, params string[] args)
	{
		using var hub = new HubFixture();
		hub.Put("versions.json", "[\"8.0.0\",\"8.0.5\",\"8.1.0\",\"8.1.2\"]");
		hub.Put("reskit/ResKit.zip", Zip("kit.txt", "kit"));
		foreach (string v in new[] { "8.0.5", "8.1.0", "8.1.2" })
		{
			hub.Put($"releases/{v}/{v}_Sellezo_UpdatePack_PostgreSQL_ENU_{(v == "8.0.5" ? "NetCore" : "Net")}.zip", Zip("site.txt", v));
			hub.Put($"delivery/UpdateScenarios/{v}-PostgreSQL.zip", Zip("Scenario/UpdateScenario.json", "{\"Steps\":[]}"));
		}
		var site = new SiteFixture();
		site.WriteAppSettings(JsonSerializer.Serialize(new { downloader = new {
			HubReleasesUrl = hub.Url + "/releases", DeliveryUrl = hub.Url + "/delivery", ResKitUrl = hub.Url + "/reskit/ResKit.zip",
			VersionManifestUrl = hub.Url + "/versions.json", MaxAttempts = 1 } }));
		site.SellezoJson["Locale"] = "ENU";
		site.SellezoJson[key ?? "Locale"] = value ?? "ENU";
		File.WriteAllText(Path.Combine(site.WorkingDirectory, "sellezo.json"), JsonSerializer.Serialize(site.SellezoJson));
		var (code, output) = UpdaterProcess.Run(site.WorkingDirectory, hub.Environment, ["download", .. args]);
		string packages = Path.Combine(site.WorkDirectory, "InstallPackages");
		return (code, output, string.Join(",", Directory.Exists(packages)
			? Directory.EnumerateFiles(packages, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(packages, f).Replace('\\', '/')).Order()
			: []));
	}

	[Theory]
	[InlineData("TargetVersion", "", "Downloading finished", "8.0.5,8.1.0,8.1.2")]
	[InlineData("TargetVersion", "8.0", "Downloading finished", "8.0.5")]
	[InlineData("Version", "8.1.2", "There are no more versions available beyond '8.1.2'", "")]
	public void Download_fetches_each_planned_step_into_its_package_folder(string key, string value, string message, string versions)
	{
		var (code, output, packages) = Download(key, value);
		Assert.True(code == 0, output);
		Assert.Contains(message, output);
		string expected = string.Join(",", versions.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Version.Parse).SelectMany(v =>
			new[] { $"{v}_Sellezo_UpdatePack_PostgreSQL_ENU_{(v.Build == 5 ? "NetCore" : "Net")}.zip", "Scenario/ResKit/kit.txt", "Scenario/UpdateScenario.json" }
				.Select(f => $"{v.Major}_{v.Minor:D2}_{v.Build}/{f}")));
		Assert.Equal(expected, packages);
	}

	[Theory]
	[InlineData("HubPassword", "wrong", "Login failure in Hub")]
	[InlineData("Product", "Nope", "Unknown product 'Nope'. Supported products: Sellezo")]
	[InlineData("TargetVersion", "9.9", "Target version '9.9' is not found")]
	[InlineData(null, null, "'hubReleasesUrl' must use HTTPS", "downloader:HubReleasesUrl=http://127.0.0.1:1/releases")]
	public void Download_stops_with_a_message_on_a_bad_setting(string? key, string? value, string message, params string[] args)
	{
		var (code, output, packages) = Download(key, value, ["-s", .. args]);
		Assert.Equal(1, code);
		Assert.Contains(message, output);
		Assert.Equal("", packages);
	}
}
