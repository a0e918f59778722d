/*
 * Holds an IIS version read from the MajorVersion and MinorVersion registry values and compares it
 * with other IisVersion values. When those values are absent the version is 0.0, which prints as
 * the not-available marker.
 */
using Microsoft.Win32;

namespace Sellezo.Updater.Prerequisites;

public class IisVersion : IComparable
{
    private const string regPath = @"SOFTWARE\Microsoft\InetStp\";
    private readonly Version version;

    public IisVersion(string versionString)
    {
        // A blank string gives 0.0. Any other text must parse as a version, or the constructor
        // throws.
        version = string.IsNullOrWhiteSpace(versionString) ? new Version() : new Version(versionString);
    }

    private static string GetVersionString()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
            using (RegistryKey rk = localKey.OpenSubKey(regPath))
            {
                string major = rk?.GetValue("MajorVersion")?.ToString();
                string minor = rk?.GetValue("MinorVersion")?.ToString();
                // Major 10 and minor 0 give '10.0.0'. A missing value gives null, which the
                // constructor turns into 0.0.
                return major == null || minor == null ? null : major + '.' + minor + ".0";
            }
        }
    }

    public override string ToString()
    {
        return version != new Version() ? version.ToString() : BasePrerequisite.notAvailableVersion;
    }

    public int CompareTo(object obj)
    {
        if (obj is not IisVersion other)
        {
            // Anything that is not an IisVersion, including null, ranks below this one.
            return 1;
        }

        return version.CompareTo(other.version);
    }

    public static IisVersion GetActualVersion()
    {
        string actualVersionString = GetVersionString();
        return new IisVersion(actualVersionString);
    }
}
