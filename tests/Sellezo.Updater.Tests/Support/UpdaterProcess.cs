using System.Diagnostics;

namespace Sellezo.Updater.Tests.Support;

/// <summary>
/// Runs the built program as its users run it: a copy of its output folder (its &lt;base&gt;, made once a
/// run, so tests may add files to config/ and read artifacts/), in a working directory of the test's.
/// </summary>
public static class UpdaterProcess
{
	private static readonly Lazy<string> Installed = new(Install);

	public static string RepoRoot { get; } = FindRepoRoot();

	/// <summary>Debug or Release, as the tests themselves were built.</summary>
	public static string BuildConfiguration { get; } =
		new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

	public static string BaseDirectory => Installed.Value;

	public static string OutputOf(string projectDirectory) =>
		Path.Combine(RepoRoot, projectDirectory, "bin", BuildConfiguration, "net10.0");

	public static (int ExitCode, string Output) Run(string workingDirectory, params string[] args) =>
		Run(workingDirectory, null, args);

	public static (int ExitCode, string Output) Run(string workingDirectory, IDictionary<string, string>? environment, params string[] args)
	{
		var startInfo = new ProcessStartInfo("dotnet")
		{
			WorkingDirectory = workingDirectory,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			RedirectStandardInput = true,
			UseShellExecute = false
		};
		startInfo.ArgumentList.Add(Path.Combine(BaseDirectory, "Sellezo.Updater.dll"));
		foreach (var arg in args)
		{
			startInfo.ArgumentList.Add(arg);
		}
		startInfo.Environment["COLUMNS"] = "500";
		foreach (var (key, value) in environment ?? new Dictionary<string, string>())
		{
			startInfo.Environment[key] = value;
		}
		using var process = Process.Start(startInfo)!;
		process.StandardInput.Close();
		var error = process.StandardError.ReadToEndAsync();
		var output = process.StandardOutput.ReadToEndAsync();
		if (!process.WaitForExit(TimeSpan.FromMinutes(5)))
		{
			process.Kill(true);
		}
		process.WaitForExit();
		return (process.ExitCode, output.Result + error.Result);
	}

	public static string NewDirectory()
	{
		string path = Path.Combine(Path.GetTempPath(), "sellezo-tests", Guid.NewGuid().ToString("N")[..8]);
		Directory.CreateDirectory(path);
		return path;
	}

	private static string Install()
	{
		string target = NewDirectory();
		Copy(OutputOf("Sellezo.Updater"), target);
		return target;
	}

	public static void Copy(string source, string target)
	{
		foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
		{
			string destination = Path.Combine(target, Path.GetRelativePath(source, file));
			Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
			File.Copy(file, destination, true);
		}
	}

	private static string FindRepoRoot()
	{
		var directory = new DirectoryInfo(AppContext.BaseDirectory);
		while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Sellezo.Updater.slnx")))
		{
			directory = directory.Parent;
		}
		return directory?.FullName ?? throw new InvalidOperationException("Repository root not found");
	}
}
