/*
 * Checks that the installed x64 Visual C++ runtime is at least a required version. The required
 * version comes from a text version fetched over HTTP when a URL is supplied, and otherwise from
 * the configured expected value. The installed version comes from a replaceable reader that reads
 * the registry by default. Both are resolved once in the constructor, so Check and ToString only
 * compare and print stored values.
 */
using System.Net.Http;
using Microsoft.Win32;

namespace Sellezo.Updater.Prerequisites
{
    public class VisualCpp : BasePrerequisite
    {
        private const string RuntimeRegistryPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X64";
        private const string RuntimeVersionValueName = "Version";

        private static readonly Version NotInstalled = new Version(0, 0);

        /// <summary>
        /// An empty or blank URL, which is the default, skips the online lookup entirely.
        /// </summary>
        public static Func<string> GetRemoteVersionUrl { get; set; } = () => string.Empty;

        /// <summary>
        /// Replaceable so the registry read can be swapped; it runs once for each constructed
        /// instance.
        /// </summary>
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

        private static Version TryGetRemoteVersion()
        {
            string url = GetRemoteVersionUrl();
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            try
            {
                using var client = new HttpClient();
                string raw = client.GetStringAsync(url).GetAwaiter().GetResult();
                // The body must be a bare version, optionally prefixed with "v", such as
                // "v14.38.33135". Any HTTP or parse failure is logged, and the configured value is
                // used instead.
                return Version.Parse(Normalize(raw.Trim()));
            }
            catch
            {
                Logger.WriteLineWarning("\tCan't read the latest Visual C++ version online; using the configured version.");
                return null;
            }
        }

        private static Version ParseVersion(string raw)
        {
            // An empty or unparsable value becomes 0.0. As a required version, 0.0 lets Check pass
            // even when no runtime is found.
            return Version.TryParse(Normalize(raw), out Version version) ? version : NotInstalled;
        }

        private static string Normalize(string raw)
        {
            return string.IsNullOrWhiteSpace(raw) ? string.Empty : raw.Trim().TrimStart('v', 'V');
        }

        private static Version ReadInstalledVersionFromRegistry()
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException();
            }

            // The 64-bit view is read before the 32-bit view. A view is passed over when its key
            // is missing, its value is not a string, or its version does not parse above 0.0.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey subKey = hklm.OpenSubKey(RuntimeRegistryPath);
                if (subKey?.GetValue(RuntimeVersionValueName) is string raw)
                {
                    Version version = ParseVersion(raw);
                    if (version > NotInstalled)
                    {
                        return version;
                    }
                }
            }

            return NotInstalled;
        }

        public override bool Check()
        {
            // Versions compare component by component, so installed 14.38.33135 against required
            // 14.40 fails because 38 is below 40.
            return InstalledVersion >= RequiredVersion;
        }

        public override string ToString()
        {
            string installed = InstalledVersion > NotInstalled ? InstalledVersion.ToString() : notAvailableVersion;
            return "Visual C++ v14 Redistributable (x64) version: " +
                $"expected '{RequiredVersion}', actual '{installed}'";
        }
    }
}
