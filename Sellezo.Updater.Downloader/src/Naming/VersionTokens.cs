/*
 * Renders a System.Version in the text forms used elsewhere: dotted Major.Minor, underscore folder
 * names with a two-digit minor, and the major-release test. Example: 8.1.2 gives "8.1", "8_01" and
 * "8_01_2". PadLeft never truncates, so a longer minor stays as it is: 8.123.4 gives "8_123_4".
 */
namespace Sellezo.Updater.Downloader.Naming;

/// <summary>
/// Formats the version views carried by artifact names, directories, and scenario tokens.
/// </summary>
public static class VersionTokens
{
    /// <summary>
    /// Returns the two-number Sellezo version view, Major.Minor.
    /// </summary>
    public static string ToMinor(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);

        // Invariant culture keeps the digits independent of the machine's locale.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}");
    }

    /// <summary>
    /// Returns the Sellezo archive folder name, Major_Minor_Build with the minor zero-padded.
    /// </summary>
    public static string ToDirectoryName(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);

        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{ToMinorDirectoryName(version)}_{version.Build}");
    }

    /// <summary>
    /// Returns the two-number folder-prefix form, Major_Minor with the minor zero-padded to two digits.
    /// </summary>
    public static string ToMinorDirectoryName(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);

        string minor = version.Minor.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(2, '0');
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{version.Major}_{minor}");
    }

    /// <summary>
    /// Determines whether a version is a major platform release rather than a build-specific one.
    /// </summary>
    public static bool IsMajor(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);

        // Only a build number of exactly zero counts. 8.1.0 is major and 8.1.2 is not. A two-part
        // 8.1, whose Build is -1, is not major either.
        return version.Build == 0;
    }
}
