using System.Diagnostics;
using System.Text.RegularExpressions;
using Sellezo.Updater.Tests.Support;
using Xunit;

namespace Sellezo.Updater.Tests;

public class ConsoleHostTests
{
	[Theory]
	[InlineData(0, "--help", "--update, run-update, update             Run update process")]
	[InlineData(0, "help update", "--changelog, run-changelog, changelog    View changelog")]
	[InlineData(0, "--version", "Sellezo.Updater 1.0.0")]
	[InlineData(1, "bogus", "Verb 'bogus' is not recognized.")]
	public void HelpAndVersion(int exitCode, string args, string shown)
	{
		var (code, output) = UpdaterProcess.Run(UpdaterProcess.NewDirectory(), [.. args.Split(' '), "-s"]);
		Assert.Equal(exitCode, code);
		Assert.Contains(shown, output);
		Assert.DoesNotContain("Copyright", output);
	}

	// keep: the shipped changelog; null: missing. Spectre shows colours to a redirected output under GITHUB_ACTIONS.
	[Theory]
	[InlineData("keep", null, "", "Sellezo Updater changelog")]
	[InlineData(null, null, "", @"\d\d:\d\d:\d\d:\d{4} Changelog file not found\.")]
	[InlineData("", null, "Color:Warn=blue LogTimeFormat=HH:mm", @"\e\[38;5;12m\d\d:\d\d Changelog file is empty\.")]
	[InlineData("", "{\"LogTimeFormat\":\"HH.mm\"}", "", @"\d\d\.\d\d Changelog file is empty\.")]
	public void ChangelogAndConsoleSettings(string? changelog, string? consoleConfig, string overrides, string pattern)
	{
		string file = Path.Combine(UpdaterProcess.BaseDirectory, "help", "changelog.txt");
		string config = Path.Combine(UpdaterProcess.BaseDirectory, "config", "consoleConfig.json");
		string shipped = File.ReadAllText(file);
		try
		{
			if (changelog != "keep") File.Delete(file);
			if (changelog is "") File.WriteAllText(file, "");
			if (consoleConfig != null) File.WriteAllText(config, consoleConfig);
			var (code, output) = UpdaterProcess.Run(UpdaterProcess.NewDirectory(), new Dictionary<string, string> { ["GITHUB_ACTIONS"] = "true" },
				["changelog", "-s", .. overrides.Split(' ', StringSplitOptions.RemoveEmptyEntries)]);
			Assert.Equal(0, code);
			Assert.Matches(pattern, output);
		}
		finally
		{
			File.WriteAllText(file, shipped);
			File.Delete(config);
		}
	}

	[Fact]
	public void CtrlCAtClosingPromptKeepsExitCode()
	{
		var startInfo = new ProcessStartInfo("dotnet", [Path.Combine(UpdaterProcess.BaseDirectory, "Sellezo.Updater.dll"), "changelog"])
		{
			WorkingDirectory = UpdaterProcess.NewDirectory(),
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			UseShellExecute = false
		};
		using var process = Process.Start(startInfo)!;
		try
		{
			while (process.StandardOutput.ReadLine() is { } line && !line.Contains("changelog")) { }
			Thread.Sleep(1000);
			Process.Start("kill", ["-INT", process.Id.ToString()])!.WaitForExit();
			string rest = process.StandardOutput.ReadToEnd();
			Assert.True(process.WaitForExit(30_000));
			Assert.Equal(0, process.ExitCode);
			Assert.Contains("Application is shutting down", rest);
		}
		finally
		{
			if (!process.HasExited) process.Kill(true);
		}
	}
}
