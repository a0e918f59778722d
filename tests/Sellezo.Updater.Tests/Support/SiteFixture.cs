using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Sellezo.Updater.Tests.Support;

/// <summary>
/// A .NET site on Kestrel with a PostgreSQL database and Redis, made in a temporary folder: the site folder
/// (the Norlelia stand-ins and its config files), the working directory with sellezo.json and appsettings.json,
/// and, on request, its database with the product tables the updater queries.
/// </summary>
public sealed class SiteFixture
{
	public const string PostgresServer = "Server=127.0.0.1;Port=5432;User ID=postgres;Password=postgres";

	public string Root { get; } = UpdaterProcess.NewDirectory();

	public string WorkingDirectory => Path.Combine(Root, "run");

	public string WebRoot => Path.Combine(Root, "site");

	public string WorkDirectory => Path.Combine(Root, "work");

	public string DatabaseName { get; } = "site_" + Guid.NewGuid().ToString("N")[..8];

	public int Port { get; } = FreePort();

	public int RedisDb { get; }

	public Dictionary<string, object> SellezoJson { get; } = new();

	public SiteFixture(bool database = false, int redisDb = 5)
	{
		RedisDb = redisDb;
		Directory.CreateDirectory(WorkingDirectory);
		Directory.CreateDirectory(WorkDirectory);
		Directory.CreateDirectory(Path.Combine(WebRoot, "WorkspaceConsole"));
		UpdaterProcess.Copy(UpdaterProcess.OutputOf("stubs/Norlelia.WebHost"), WebRoot);
		File.Copy(Path.Combine(UpdaterProcess.OutputOf("stubs/Norlelia.Common"), "Norlelia.Common.dll"), Path.Combine(WebRoot, "Norlelia.Common.dll"), true);
		UpdaterProcess.Copy(UpdaterProcess.OutputOf("stubs/Norlelia.Tools.WorkspaceConsole"), Path.Combine(WebRoot, "WorkspaceConsole"));
		string general = "<norlelia><db><general connectionStringName=\"db\" currentSchemaName=\"public\" engineType=\"Norlelia.Core.DB.PostgreSql.PostgreSqlDBEngine, Norlelia.Core.DB, Version=8.0.0.0, Culture=neutral, PublicKeyToken=null\" /></db></norlelia>";
		File.WriteAllText(Path.Combine(WebRoot, "Norlelia.WebHost.dll.config"), $"<configuration>{general}</configuration>");
		File.WriteAllText(Path.Combine(WebRoot, "WorkspaceConsole", "Norlelia.Tools.WorkspaceConsole.dll.config"),
			$"<configuration>{general}<connectionStrings><add name=\"db\" connectionString=\"{ConnectionString()}\" /></connectionStrings><runtime /></configuration>");
		WriteConnectionStrings(5432);
		File.WriteAllText(Path.Combine(WebRoot, "appsettings.json"),
			"{\"Kestrel\":{\"Endpoints\":{\"Http\":{\"Url\":\"http://127.0.0.1:" + Port + "\"}}}}");
		SellezoJson["WebRootDirectory"] = WebRoot;
		SellezoJson["WorkDirectory"] = WorkDirectory;
		SellezoJson["Product"] = "Sellezo";
		SellezoJson["HubUser"] = "hubuser";
		SellezoJson["HubPassword"] = "hubpassword";
		WriteAppSettings("{}");
		if (database)
		{
			CreateDatabase();
		}
	}

	public string ConnectionString(int port = 5432) =>
		$"Server=127.0.0.1;Port={port};Database={DatabaseName};User ID=postgres;Password=postgres";

	public void WriteConnectionStrings(int port) =>
		File.WriteAllText(Path.Combine(WebRoot, "ConnectionStrings.config"),
			$"""
			<connectionStrings>
			  <add name="db" connectionString="{ConnectionString(port)}" />
			  <add name="redis" connectionString="host=127.0.0.1;port=6379;db={RedisDb}" />
			</connectionStrings>
			""");

	/// <summary>The program's log files in the working directory: its lines as written, unwrapped.</summary>
	public string Log => string.Concat(Directory.GetFiles(WorkingDirectory, "UpdateExtendedLog-*.txt").Order().Select(File.ReadAllText));

	public void WriteAppSettings(string json) => File.WriteAllText(Path.Combine(WorkingDirectory, "appsettings.json"), json);

	public (int ExitCode, string Output) Run(params string[] args)
	{
		File.WriteAllText(Path.Combine(WorkingDirectory, "sellezo.json"), JsonSerializer.Serialize(SellezoJson));
		return UpdaterProcess.Run(WorkingDirectory, args);
	}

	public void CreateDatabase()
	{
		Psql($"CREATE DATABASE \"{DatabaseName}\"", "postgres");
		Psql("""
			CREATE TABLE "SysSettings" ("Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(), "Code" varchar(250), "Name" varchar(250), "ValueTypeName" varchar(250));
			CREATE TABLE "SysSettingsValue" ("Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(), "SysSettingsId" uuid, "TextValue" text);
			CREATE TABLE "SysPackage" ("Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(), "Name" varchar(250), "Maintainer" varchar(250));
			""");
	}

	public void DropDatabase() => Psql($"DROP DATABASE \"{DatabaseName}\" WITH (FORCE)", "postgres");

	/// <summary>Runs SQL in the site database (or another one) through psql and returns its unaligned output.</summary>
	public string Psql(string sql, string? database = null)
	{
		var startInfo = new ProcessStartInfo("psql", ["-h", "127.0.0.1", "-U", "postgres", "-d", database ?? DatabaseName, "-v", "ON_ERROR_STOP=1", "-tAc", sql])
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};
		startInfo.Environment["PGPASSWORD"] = "postgres";
		using var process = Process.Start(startInfo)!;
		string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
		process.WaitForExit();
		return process.ExitCode == 0 ? output.Trim() : throw new InvalidOperationException(output);
	}

	public static int FreePort()
	{
		using var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}
}
