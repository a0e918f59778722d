using System.Diagnostics;

namespace Sellezo.Updater.Tests.Support;

/// <summary>
/// Starts the artifact hub stand-in (stubs/ArtifactHub) over a folder of the test's, on a free port of
/// 127.0.0.1, with Basic authentication on /releases and /reskit. Its self-signed certificate is trusted
/// by the program through SSL_CERT_FILE in <see cref="Environment"/>.
/// </summary>
public sealed class HubFixture : IDisposable
{
	public const string User = "hubuser";
	public const string Password = "hubpassword";

	private readonly Process _process;

	public string Root { get; } = UpdaterProcess.NewDirectory();

	public string Url { get; }

	public string CertificatePath => Path.Combine(Root, "..", Path.GetFileName(Root) + "-hub.pem");

	public IDictionary<string, string> Environment => new Dictionary<string, string> { ["SSL_CERT_FILE"] = CertificatePath };

	public HubFixture()
	{
		var startInfo = new ProcessStartInfo("dotnet")
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false
		};
		foreach (string arg in new[] { Path.Combine(UpdaterProcess.OutputOf("stubs/ArtifactHub"), "ArtifactHub.dll"),
			"--root", Root, "--port", "0", "--cert", CertificatePath, "--user", User, "--password", Password, "--auth", "/releases,/reskit" })
		{
			startInfo.ArgumentList.Add(arg);
		}
		_process = Process.Start(startInfo)!;
		string? line;
		while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("listening on "))
		{
		}
		Url = line?["listening on ".Length..].TrimEnd('/') ?? throw new InvalidOperationException(_process.StandardError.ReadToEnd());
	}

	/// <summary>Puts a file at a path of the hub (relative, forward slashes) and returns its URL.</summary>
	public string Put(string path, byte[] content)
	{
		string file = Path.Combine(Root, path);
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		File.WriteAllBytes(file, content);
		return $"{Url}/{path}";
	}

	public string Put(string path, string content) => Put(path, System.Text.Encoding.UTF8.GetBytes(content));

	public void Dispose()
	{
		_process.Kill(true);
		_process.Dispose();
	}
}
