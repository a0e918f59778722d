// Stand-in for the artifact hub the downloader talks to (releases, update scenarios, resource kit,
// version manifest) and for the plain files the updater reads over HTTPS (its version file,
// microservices' /info): an HTTPS server on 127.0.0.1 serving the files of a folder.
//   dotnet ArtifactHub.dll --root DIR [--port 0] [--cert hub.pem|hub.pfx] [--user U --password P --auth /releases,/reskit]
// A missing --cert file is made (self-signed for 127.0.0.1/localhost; PEM, key in <cert>.key) so the
// run can trust it through SSL_CERT_FILE. Paths under an --auth prefix need Basic user:password.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
builder.Logging.SetMinimumLevel(LogLevel.Warning);

string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cfg["root"] ?? throw new ArgumentException("--root DIR is required")));
string certPath = cfg["cert"] ?? Path.Combine(Path.GetTempPath(), "artifacthub.pem");
string[] authPrefixes = (cfg["auth"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
string expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{cfg["user"]}:{cfg["password"]}"));

if (!File.Exists(certPath))
{
	using RSA key = RSA.Create(2048);
	var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
	var san = new SubjectAlternativeNameBuilder();
	san.AddIpAddress(IPAddress.Loopback);
	san.AddDnsName("localhost");
	request.CertificateExtensions.Add(san.Build());
	request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
	using X509Certificate2 selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
	File.WriteAllText(certPath, selfSigned.ExportCertificatePem());
	File.WriteAllText(certPath + ".key", key.ExportPkcs8PrivateKeyPem());
}
X509Certificate2 cert = certPath.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase)
	? X509CertificateLoader.LoadPkcs12FromFile(certPath, cfg["certPassword"])
	: X509Certificate2.CreateFromPemFile(certPath, File.Exists(certPath + ".key") ? certPath + ".key" : null);

builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, int.Parse(cfg["port"] ?? "0"), l => l.UseHttps(cert)));
var app = builder.Build();
var types = new FileExtensionContentTypeProvider();

app.MapMethods("/{**path}", ["GET", "HEAD"], (HttpContext context, string? path) =>
{
	string requestPath = context.Request.Path.Value ?? "/";
	if (authPrefixes.Any(p => requestPath.StartsWith(p, StringComparison.OrdinalIgnoreCase))
		&& context.Request.Headers.Authorization != expectedAuthorization)
	{
		context.Response.Headers.WWWAuthenticate = "Basic realm=\"hub\"";
		return Results.StatusCode(401);
	}

	string file = Path.GetFullPath(Path.Combine(root, path ?? ""));
	if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
		return Results.NotFound();

	return Results.File(file, types.TryGetContentType(file, out string? type) ? type : "application/octet-stream", enableRangeProcessing: true);
});

await app.StartAsync();
Console.WriteLine($"listening on {app.Urls.First()}");
await app.WaitForShutdownAsync();
