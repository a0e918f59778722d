/*
 * Records which external services a site is wired to and the version each one reports. The service
 * list comes from a JSON file in ConfigurationDirectory. For each entry, a URL is resolved through
 * the site database and the service's /info endpoint is queried. The entries that had a URL are
 * then written as indented JSON to ServiceStatus.json in ArtifactsDirectory and logged. The whole
 * run happens only when the CollectMicroservicesStates feature is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.Scenario;

namespace Sellezo.Updater.Microservices
{
	/// <summary>
	/// Read from the config file and written back to the status file with default serializer
	/// settings, so JSON property names must match these names exactly, case included.
	/// </summary>
	internal class MicroserviceInfo
	{
		public string Alias { get; set; }

		public string HelmPackageName { get; set; }

		public string SysSettingUrlCode { get; set; }

		public string Version { get; set; }
	}

	public class MicroservicesStatesCollector
	{
		private const string ServiceStatusFileName = "ServiceStatus.json";
		private const string MicroservicesConfigFileName = "microservicesConfig.json";

		/// <summary>
		/// Picks the directory of artifacts created by the utility. Default: the current directory
		/// </summary>
		public static string ArtifactsDirectory { get; set; } = ".";
		/// <summary>
		/// Picks the Installation/configuration directory. Default: the current directory
		/// </summary>
		public static string ConfigurationDirectory { get; set; } = ".";
		public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();
		public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

		private static string ServiceStatusFilePath => Path.Combine(ArtifactsDirectory, ServiceStatusFileName);
		/// <summary>
		/// One client is shared by all collectors and all requests.
		/// </summary>
		private static readonly HttpClient Client = new HttpClient();

		private readonly IDbRepository _repository;
		private readonly Dictionary<string, Func<object, string>> _customUrlProviders;

		public MicroservicesStatesCollector(IDbRepository repository)
		{
			_repository = repository;
			// Codes listed here get their URL from a custom lookup instead of a system setting,
			// and the lookup receives the code itself.
			_customUrlProviders = new Dictionary<string, Func<object, string>>
			{
				{ "MLProblemType", GetMlUrlFromMlProblemType }
			};
		}

		public class SellezoServiceInfo
		{
			[JsonPropertyName("version")]
			public string Version { get; set; }
		}

		private static async Task<SellezoServiceInfo> GetSellezoServiceInfo(string serviceUrl)
		{
			Logger.WriteLineDebug("	GetSellezoServiceInfo: ServiceUrl " + serviceUrl);
			var servicePingUrl = serviceUrl + "/info";

			HttpResponseMessage response;
			try
			{
				response = await Client.GetAsync(servicePingUrl);
			}
			catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
			{
				// A service that is down or does not answer is reported with an unknown version.
				Logger.WriteLineDebug($"	GetSellezoServiceInfo: ServiceUrl {serviceUrl}. {e.Message}");
				return null;
			}

			// A non-OK status, like a failed request, yields null, which the caller records as
			// version "unknown".
			if (response == null || response.StatusCode != HttpStatusCode.OK)
			{
				Logger.WriteLineDebug($"	GetSellezoServiceInfo: ServiceUrl {serviceUrl}. " +
					$"ResponseStatusCode: {response.StatusCode}");
				return null;
			}
			var responseContent = await response.Content.ReadAsStringAsync();
			return JsonSerializer.Deserialize<SellezoServiceInfo>(responseContent);
		}

		private string GetMlUrlFromMlProblemType(object mlProblemTypeTable)
		{
			// For the "MLProblemType" code, the argument is that code, so the URL is read from a
			// table of that name. Doubling quotes keeps the name inside the quoted identifier.
			var tableName = mlProblemTypeTable?.ToString().Replace("\"", "\"\"");
			var serviceUrlFromDb = _repository.ExecuteScalarSql(
				$"SELECT distinct \"ServiceUrl\" FROM \"{tableName}\"");
			return serviceUrlFromDb?.ToString();
		}

		private static List<MicroserviceInfo> GetServicesSettings()
		{
			var filePath = Path.Combine(ConfigurationDirectory, MicroservicesConfigFileName);
			var servicesSettings = JsonSerializer.Deserialize<MicroserviceInfo[]>(File.ReadAllText(filePath));

			return [.. servicesSettings];
		}

		private string GetServiceUrl(string sysSettingUrlCode)
		{
			var serviceUrlFromDb = _customUrlProviders.TryGetValue(sysSettingUrlCode, out var urlProvider)
				? urlProvider(sysSettingUrlCode)
				: _repository.GetSysSettingValue(sysSettingUrlCode);

			return Uri.TryCreate(serviceUrlFromDb, UriKind.Absolute, out var uriResult)
				? uriResult.Scheme + "://" + uriResult.Authority
				: null;
		}

		private static void SaveResults(IEnumerable<MicroserviceInfo> microserviceInfos)
		{
			var options = new JsonSerializerOptions { WriteIndented = true };
			var json = JsonSerializer.Serialize(microserviceInfos, options);
			ExtendedFile.EnsureDirectoryExists(ArtifactsDirectory);
			File.WriteAllText(ServiceStatusFilePath, json);
		}

		/// <summary>
		/// Lazy iterator that sets Version on each config entry in place. Entries without a URL are
		/// left out of the result, while unreachable ones stay in with "unknown". Each request is
		/// waited on synchronously, one service at a time.
		/// </summary>
		private IEnumerable<MicroserviceInfo> UpdateServicesInfo(IEnumerable<MicroserviceInfo> microserviceInfos)
		{
			foreach (var microserviceInfo in microserviceInfos)
			{
				Logger.WriteLineDebug("	GetServiceUrl for " + microserviceInfo.SysSettingUrlCode);
				var serviceUrl = GetServiceUrl(microserviceInfo.SysSettingUrlCode);

				if (string.IsNullOrEmpty(serviceUrl))
				{
					Logger.WriteLineDebug("	Missing ServiceUrl for " + microserviceInfo.SysSettingUrlCode + ". Service skipped.");
					continue;
				}

				var sellezoServiceInfo = GetSellezoServiceInfo(serviceUrl).Result;

				microserviceInfo.Version = sellezoServiceInfo?.Version ?? "unknown";
				Logger.WriteLineDebug($"	Current version is {microserviceInfo.Version} " +
					$"for service {microserviceInfo.Alias} " +
					$"with code {microserviceInfo.SysSettingUrlCode} ");
				yield return microserviceInfo;
			}
		}

		public static void CollectMicroservicesStates(ISiteInfo siteInfo)
		{
			var microservicesStatesCollector = new MicroservicesStatesCollector(
				siteInfo.DbRepository);
			microservicesStatesCollector.Collect();
		}

		public void Collect()
		{
			if (!FeatureProvider.GetFeature("CollectMicroservicesStates"))
			{
				Logger.WriteLineDebug("Collecting microservices states: skipped by feature\n");
				return;
			}

			var microservicesConfig = GetServicesSettings();
			Logger.WriteLineDebug($"Collecting microservices states: Starting to check {microservicesConfig.Count} services");

			// ToList runs every lookup and request exactly once, before both the save and the log
			// loop read the list.
			var connectedServices = UpdateServicesInfo(microservicesConfig).ToList();

			// The status file is written even when no service is connected; in that case it holds
			// an empty JSON array.
			SaveResults(connectedServices);

			if (connectedServices.Count != 0)
			{
				Logger.WriteLineInfo("Connected microservices:");
				foreach (var conMicroservice in connectedServices)
				{
					Logger.WriteLineInfo("	" + conMicroservice.Alias + ":" + "	" + conMicroservice.Version);
				}

				Logger.WriteLineInfo("Please find the results in the file " + ServiceStatusFilePath);
			}
			else
			{
				Logger.WriteLineInfo("There is no one microservice connected to Sellezo.");
			}
			Logger.WriteLineDebug("Collecting microservices states: End\n");
		}
	}
}
