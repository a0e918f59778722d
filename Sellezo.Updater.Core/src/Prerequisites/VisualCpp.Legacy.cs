/*
 * Checks the Visual C++ v14 x64 runtime by comparing the version found in the registry with a
 * required version. The required version comes from the text at GetRemoteVersionUrl when that
 * delegate returns a URL and the download parses, and otherwise from the configured expected
 * version. Both static delegates can be replaced before an instance is built.
 */
using System;
using System.Net.Http;
using Microsoft.Win32;

namespace Sellezo.Updater.Prerequisites
{
	public class VisualCpp : BasePrerequisite
	{
		private const string RuntimeRegistryPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X64";
		private const string RuntimeVersionValueName = "Version";
		private static readonly Version NotInstalled = new Version(major: 0, minor: 0);

		public static Func<string> GetRemoteVersionUrl { get; set; } = () => string.Empty;
		public static Func<Version> GetInstalledVersion { get; set; } = ReadInstalledVersionFromRegistry;

		public Version RequiredVersion { get; }
		public Version InstalledVersion { get; }

		public VisualCpp(string expected, ISiteInfo siteInfo) : base(expected, siteInfo)
		{
			RequiredVersion = ResolveRequiredVersion();
			InstalledVersion = GetInstalledVersion();
		}

		private Version ResolveRequiredVersion()
		{
			return TryGetRemoteVersion() ?? ParseVersion(ExpectedVersion);
		}

		private Version TryGetRemoteVersion()
		{
			var url = GetRemoteVersionUrl();
			if (string.IsNullOrWhiteSpace(url))
			{
				return null;
			}
			try
			{
				using var client = new HttpClient();
				var raw = client.GetStringAsync(url).GetAwaiter().GetResult().Trim();
				return Version.Parse(Normalize(raw));
			}
			catch
			{
				// Download or parse errors only log a warning and fall back to the configured
				// version.
				Logger.WriteLineWarning($"\tCan't read the latest Visual C++ version online; using the configured version.");
				return null;
			}
		}

		private static Version ParseVersion(string raw)
		{
			// Unparsable text maps to 0.0, so an unreadable configured version is met by any
			// installed value, including none.
			return Version.TryParse(Normalize(raw), out var v) ? v : NotInstalled;
		}

		private static string Normalize(string raw)
		{
			// Strips a leading 'v', e.g. ' v14.38.33130 ' becomes '14.38.33130'.
			return string.IsNullOrWhiteSpace(raw) ? string.Empty : raw.Trim().TrimStart('v', 'V');
		}

		private static Version ReadInstalledVersionFromRegistry()
		{
			if (!OperatingSystem.IsWindows())
			{
				throw new PlatformNotSupportedException();
			}
			// The 64-bit view is read first; the first value that parses above 0.0 wins, and 0.0
			// means not found.
			var registryViews = new[] { RegistryView.Registry64, RegistryView.Registry32 };
			foreach (var registryView in registryViews)
			{
				using var parentKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
				using var runtimeKey = parentKey.OpenSubKey(RuntimeRegistryPath);
				if (runtimeKey?.GetValue(RuntimeVersionValueName) is string raw)
				{
					var v = ParseVersion(raw);
					if (v > NotInstalled)
					{
						return v;
					}
				}
			}
			return NotInstalled;
		}

		public override bool Check()
		{
			return InstalledVersion >= RequiredVersion;
		}

		public override string ToString()
		{
			var actual = InstalledVersion > NotInstalled ? InstalledVersion.ToString() : notAvailableVersion;
			return $"Visual C++ v14 Redistributable (x64) version: expected '{RequiredVersion}', actual '{actual}'";
		}
	}
}
