using System.IO.Compression;
using Sellezo.Updater.Downloader;
using Sellezo.Updater.Downloader.Archive;
using Sellezo.Updater.Downloader.Naming;
using Sellezo.Updater.Downloader.Planning;
using Xunit;

namespace Sellezo.Updater.Tests;

public class DownloaderRulesTests
{
    private static readonly VersionManifest Manifest = new(["8.0.0", "8.0.5", "8.1.0", "8.1.2", "8.2.0"]);

    private static string Plan(string current, string target, bool skipCumulative, string skip = "", string cumulative = "")
    {
        var planner = new UpdatePathPlanner(Manifest, ProductMapping.Empty,
            (from, to) => $"{from}_{to}" == cumulative, new NoOpLogger());
        var steps = planner.Plan(current, "Sales", skip.Split(','), skipCumulative, false, target);
        return string.Join(",", steps.Select(s => s.From.Version == s.To.Version ? s.To.Version : $"{s.From.Version}-{s.To.Version}"));
    }

    [Theory]
    [InlineData("8.0.0", "", true, "", "", "8.0.5,8.1.0,8.1.2,8.2.0")]
    [InlineData("8.0.0", "8.0", true, "", "", "8.0.5")]
    [InlineData("8.0.0", "8.1.2", true, "8.1.0", "", "8.0.5,8.1.2")]
    [InlineData("8.0.0", "", false, "", "8.0.0_8.1.0", "8.0.0-8.1.0,8.1.2,8.2.0")]
    [InlineData("8.2.0", "", false, "", "", "")]
    public void Planner_builds_the_steps_to_the_target(string current, string target, bool skipCumulative,
        string skip, string cumulative, string expected) =>
        Assert.Equal(expected, Plan(current, target, skipCumulative, skip, cumulative));

    [Theory]
    [InlineData("8.0.0", "9.9", "Target version '9.9' is not found")]
    [InlineData("7.0.0", "", "Current version '7.0.0' is not found")]
    [InlineData("8.1.0", "8.0", "Target version '8.0' is older than the current version '8.1.0'")]
    public void Planner_rejects_unknown_or_older_versions(string current, string target, string message) =>
        Assert.Contains(message, Assert.Throws<DownloaderException>(() => Plan(current, target, true)).Message);

    [Theory]
    [InlineData("8.0.5", "NetCore", "mssql", "8.0.5_Sales_UpdatePack_MSSQL_ENU_NetCore.zip")]
    [InlineData("8.0.9", "Net", "postgresql", "8.0.9_Sales_UpdatePack_PostgreSQL_ENU_Net.zip")]
    [InlineData("8.1.0", "NetFramework", "AzureSql", "8.1.0_Sales_UpdatePack_MSSQL_ENU.zip")]
    public void Update_pack_name_carries_engine_token_and_suffix_by_version(string version, string appType,
        string dbEngine, string expected)
    {
        Assert.True(DbEngineTokens.TryGetToken(dbEngine, out string token));
        Assert.Equal(expected, ArtifactUrlBuilder.GetUpdatePackFileName(version, "Sales", token, "ENU", appType));
    }

    [Theory]
    [InlineData("not json", "is not a JSON array of versions")]
    [InlineData("[]", "contains no versions")]
    [InlineData("null", "contains no versions")]
    [InlineData("[\"8.1.0\",\"8.1.x\"]", "contains an invalid version '8.1.x'")]
    public void Manifest_parse_rejects_bad_documents(string json, string message) =>
        Assert.Contains(message, Assert.Throws<DownloaderException>(() => VersionManifest.Parse(json, "m.json")).Message);

    [Fact]
    public void Extractor_refuses_an_entry_outside_the_target_and_writes_nothing()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string zip = Path.Combine(dir, "a.zip"), target = Path.Combine(dir, "out");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntry("ok.txt");
            archive.CreateEntry("docs/../../evil.txt");
        }

        var error = Assert.Throws<DownloaderException>(() => NormalizingArchiveExtractor.Extract(zip, target));
        Assert.Contains("resolves outside destination", error.Message);
        Assert.False(File.Exists(Path.Combine(target, "ok.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        Directory.Delete(dir, true);
    }
}
