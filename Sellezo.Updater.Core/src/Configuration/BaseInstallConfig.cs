/*
 * Holds settings read from an IConfiguration. Top-level scalar values go into Params, top-level
 * arrays or objects become string lists, and the Backup section goes into BackupParams. The base
 * constructor checks the file path, and subclasses then build a configuration from it and must
 * call LoadParams, since Params is null until then.
 */
namespace Sellezo.Updater.Configuration
{
	using Sellezo.Updater.Exceptions;
	using Microsoft.Extensions.Configuration;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	public class BaseInstallConfig : IInstallConfig
	{
		private Dictionary<string, string[]> _listParams = new(StringComparer.OrdinalIgnoreCase);

		protected BaseInstallConfig(string path)
		{
			if (!File.Exists(path))
			{
				throw new InstallConfigFileException(path);
			}

			FilePath = Path.GetFullPath(path);
		}

		/// <summary>
		/// Params built by LoadParams already ignores case; the linear fallback covers a Params
		/// dictionary assigned from outside with another comparer. A missing key yields null.
		/// </summary>
		public string this[string key] => Params.TryGetValue(key, out string value)
			? value
			: Params.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

		public Dictionary<string, string> Params { get; set; }

		public Dictionary<string, string> BackupParams { get; set; }

		public string FilePath { get; }

		protected void LoadParams(IConfiguration configuration)
		{
			ArgumentNullException.ThrowIfNull(configuration);
			List<IConfigurationSection> sections = configuration.GetChildren().ToList();
			Params = sections.ToDictionary(
				section => section.Key,
				section => section.Value,
				StringComparer.OrdinalIgnoreCase);
			// A section with no value but with children is an array or object; for "SkipVersions":
			// ["7.1", "7.2"] this stores both strings, while Params holds null for that key.
			_listParams = sections
				.Where(section => section.Value == null && section.GetChildren().Any())
				.ToDictionary(
					section => section.Key,
					section => section
						.GetChildren()
						.Select(item => item.Value)
						.Where(item => item != null)
						.ToArray(),
					StringComparer.OrdinalIgnoreCase);
			// Uses the default case-sensitive comparer, so lookups such as AppDirectory must match
			// the JSON key exactly; it is empty, not null, when there is no Backup section.
			BackupParams = configuration.GetSection("Backup").GetChildren().ToDictionary(p => p.Key, p => p.Value);
		}

		public static IInstallConfig GetInstallConfig() => new JsonInstallConfig();

		public IReadOnlyList<string> GetValues(string key)
		{
			if (_listParams.TryGetValue(key, out string[] values))
			{
				return values;
			}

			string value = this[key];
			// Falls back to the single value, so "SkipVersions": "7.1" gives a one-item list and a
			// missing or empty value gives an empty list, never null.
			return !string.IsNullOrEmpty(value) ? new[] { value } : Array.Empty<string>();
		}
	}
}
