using System.Text.RegularExpressions;
using Sellezo.Updater.Tests.Support;
using Xunit;

namespace Sellezo.Updater.Tests;

public sealed class PrerequisiteTests : IDisposable
{
	private readonly SiteFixture site = new(database: true, redisDb: 6);

	public void Dispose() => site.DropDatabase();

	private string Update(bool passes, string prerequisite)
	{
		site.WriteAppSettings("{\"prerequisites\":[" + prerequisite + "]}");
		int exitCode = site.Run("update", "-s").ExitCode;
		string output = site.Log;
		if (passes)
		{
			Assert.Contains("Checking prerequisites: successful", output);
		}
		else
		{
			Assert.Contains("Installed components/software have an outdated/incorrect version", output);
			Assert.Equal(1, exitCode);
		}
		return output;
	}

	[Theory]
	[InlineData("PostgreSql", "9.6", true, "PostgreSql version: expected '9.6', actual '")]
	[InlineData("PostgreSql", "", true, "PostgreSql version: expected '{0}', actual '{0}'")]
	[InlineData("PostgreSql", "99.0", false, "PostgreSql version: expected '99.0', actual '")]
	[InlineData("Redis", "6.0", true, "Redis server version: expected '6.0', actual '")]
	[InlineData("Redis", "99.0", false, "Redis server version: expected '99.0', actual '")]
	[InlineData("NetCore", "8.0.100", true, ".NET Core (x64) version: expected '8.0.100', actual '")]
	[InlineData("Net", "99.0", false, ".NET (x64) version: expected '99.0', actual '")]
	[InlineData("Iis", "10.0", false, "Iis exception: Operation is not supported on this platform.")]
	public void Version_check_passes_at_or_above_the_expected_version(string name, string expected, bool passes, string line)
	{
		// An empty expected version stands for the server's own version.
		expected = expected == "" ? site.Psql("SHOW server_version").Split(' ')[0] : expected;
		string output = Update(passes, $"{{\"Name\":\"{name}\",\"ExpectedVersion\":\"{expected}\"}}");
		Assert.Contains(string.Format(line, expected), output);
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void Compilation_history_fails_on_a_failed_compilation(bool failingRow)
	{
		site.Psql("""
			CREATE TABLE "SysCompilationHistory" ("ProjectName" varchar(250), "ErrorsWarnings" text, "Result" boolean);
			INSERT INTO "SysCompilationHistory" VALUES ('Core', '', true);
			""" + (failingRow ? "INSERT INTO \"SysCompilationHistory\" VALUES ('Web', 'CS0103: x', false);" : ""));
		string output = Update(!failingRow, "{\"Name\":\"CompilationHistory\"}");
		if (failingRow)
		{
			string file = Regex.Match(output, @"Details in the file '(.+)'").Groups[1].Value;
			Assert.StartsWith(Path.Combine(UpdaterProcess.BaseDirectory, "artifacts", "CompilationErrors-"), file);
			Assert.Equal("Web:\nCS0103: x\n\n", File.ReadAllText(file));
			File.Delete(file);
		}
		else
		{
			Assert.Contains("Compilation status success", output);
		}
	}
}
