/*
 * Works out which TCP ports a site's Kestrel host listens on, or gives the reason this cannot be
 * told. Read first parses appsettings.json. It then finds the one systemd service unit that runs
 * the site, merging each unit file with its drop-ins, and rejects units whose settings the reader
 * cannot follow. It picks the environment name and stops if that environment's settings file sets
 * addresses. The ports come from the first source that sets addresses: GetPort turns each URL into
 * a port and ReadPorts joins them. Process variables and unit directories come only from the
 * constructor, so the results depend on nothing else.
 */
namespace Sellezo.Updater.SiteEnvironment.Sources;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Reads the Kestrel ports of a site. The application binds to the addresses
/// from <c>Kestrel:Endpoints</c> of the application settings, the
/// <c>--urls</c> argument of a systemd unit of the site, the <c>Urls</c> of
/// the application settings, the <c>ASPNETCORE_URLS</c> of the unit, or the
/// <c>ASPNETCORE_URLS</c> variable of the process, in that order.
/// </summary>
public sealed partial class KestrelPortsReader
{
    private const string UrlsVariableName = "ASPNETCORE_URLS";
    private const string DefaultEnvironmentName = "Production";
    /// <summary>
    /// A unit counts as running the site when one of its lines names this file directly under the
    /// site root, as checked by RunsSiteHost.
    /// </summary>
    private const string SiteHostFileName = "Norlelia.WebHost.dll";
    private const string SchemeSeparator = "://";
    /// <summary>
    /// Upper bound used by GetPort and NormalizePorts, which also reject zero.
    /// </summary>
    private const int MaxPort = 65535;

    /// <summary>
    /// GetProcessEnvironmentName checks these in order, so ASPNETCORE_ENVIRONMENT wins when both
    /// are set.
    /// </summary>
    private static readonly string[] EnvironmentNameVariables =
        ["ASPNETCORE_ENVIRONMENT", "DOTNET_ENVIRONMENT"];

    private static readonly string[] SystemdUnitLoadPath =
    [
        "/etc/systemd/system",
        "/run/systemd/system",
        "/usr/local/lib/systemd/system",
        "/usr/lib/systemd/system",
        "/lib/systemd/system",
    ];

    /// <summary>
    /// A trailing comma and comments are a part of a Sellezo configuration
    /// file, and do not break the reading of the values.
    /// </summary>
    private static readonly JsonDocumentOptions AppSettingsOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Called for ASPNETCORE_URLS and the environment name variables; a null or blank result means
    /// the variable is unset.
    /// </summary>
    private readonly Func<string, string?> _getEnvironmentVariable;
    /// <summary>
    /// Searched in list order: for a unit name found in several directories the first copy is used,
    /// and a drop-in file name is taken from the first directory that has it.
    /// </summary>
    private readonly IReadOnlyList<string> _systemdUnitDirectories;

    public KestrelPortsReader() : this(Environment.GetEnvironmentVariable, SystemdUnitLoadPath)
    {
    }

    public KestrelPortsReader(Func<string, string?> getEnvironmentVariable, IReadOnlyList<string> systemdUnitDirectories)
    {
        _getEnvironmentVariable = getEnvironmentVariable ?? throw new ArgumentNullException(nameof(getEnvironmentVariable));
        // A null list means no unit is searched, so only the settings files and the process
        // variable can give ports.
        _systemdUnitDirectories = systemdUnitDirectories ?? Array.Empty<string>();
    }

    /// <summary>
    /// <c>ASPNETCORE_URLS=&lt;urls&gt;</c>, in a unit file or an override
    /// directory of a unit. The last assignment of the variable wins, as in
    /// the unit itself.
    /// </summary>
    [GeneratedRegex(@"ASPNETCORE_URLS=[""']?(?<value>[^""'\s]+)", RegexOptions.CultureInvariant)]
    private static partial Regex UnitUrlsVariableRegex();

    /// <summary>
    /// <c>--urls=&lt;urls&gt;</c> on the <c>ExecStart</c> line of a unit.
    /// </summary>
    [GeneratedRegex(@"--urls[=\s]+[""']?(?<value>[^""'\s]+)", RegexOptions.CultureInvariant)]
    private static partial Regex UnitUrlsArgumentRegex();

    /// <summary>
    /// <c>ASPNETCORE_ENVIRONMENT=&lt;name&gt;</c> or its
    /// <c>DOTNET_ENVIRONMENT</c> equivalent, in a unit file or an override
    /// directory of a unit. The last assignment wins, as in the unit
    /// itself.
    /// </summary>
    [GeneratedRegex(@"(?:ASPNETCORE|DOTNET)_ENVIRONMENT=[""']?(?<value>[^""'\s]+)", RegexOptions.CultureInvariant)]
    private static partial Regex UnitEnvironmentNameRegex();

    /// <summary>
    /// A Kestrel endpoint set by the unit itself, either as an
    /// environment variable (<c>Kestrel__Endpoints__*__Url</c>) or as a
    /// command-line argument (<c>--Kestrel:Endpoints:*:Url</c>).
    /// </summary>
    [GeneratedRegex(@"Kestrel__|--Kestrel[:_]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnitKestrelSettingRegex();

    /// <summary>
    /// An assignment of a directive of a systemd unit: the key, then the
    /// value that is the rest of the line.
    /// </summary>
    [GeneratedRegex(@"^(?<key>[A-Za-z]+)\s*=\s*(?<value>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex UnitAssignmentRegex();

    /// <summary>
    /// The port of the address: the port of the URL, or the scheme's
    /// default port for an address without an explicit port.
    /// </summary>
    private static int? GetPort(string url)
    {
        string trimmed = url.Trim();
        int schemeEnd = trimmed.IndexOf(SchemeSeparator, StringComparison.Ordinal);
        // A URL without '://', or with it at the very start, has no readable port.
        if (schemeEnd <= 0)
        {
            return null;
        }

        string scheme = trimmed[..schemeEnd];
        string authority = trimmed[(schemeEnd + SchemeSeparator.Length)..];

        // The path is cut off first, so a colon inside the path is not taken for a port separator.
        int pathStart = authority.IndexOf('/');
        if (pathStart >= 0)
        {
            authority = authority[..pathStart];
        }

        int colon = authority.LastIndexOf(':');
        if (colon > authority.LastIndexOf(']'))
        {
            // NumberStyles.None accepts digits only, so 'host:+80', 'host: 80' or 'host:abc' give
            // null instead of a default port, as does any port outside 1 to 65535.
            return int.TryParse(
                       authority[(colon + 1)..],
                       NumberStyles.None,
                       CultureInfo.InvariantCulture,
                       out int port) && port > 0 && port <= MaxPort
                ? port
                : null;
        }

        return scheme.ToLowerInvariant() switch
        {
            "http" => 80,
            "https" => 443,
            _ => null,
        };
    }

    /// <summary>
    /// The ports of the addresses the site binds to, as a comma-separated
    /// list; <c>null</c>, when there are no addresses.
    /// </summary>
    private static SourceValue? ReadPorts(string[] urls, string source)
    {
        // Without addresses this source does not set the ports, and Read goes on to the next
        // source.
        if (urls.Length == 0)
        {
            return null;
        }

        // A single URL with no readable port makes the whole source Missing, instead of reporting
        // only the readable ports.
        string? unknown = Array.Find(urls, url => GetPort(url) is null);
        if (unknown is not null)
        {
            return SourceValue.Missing(source, $"the URL '{unknown}' in {source} has no port the updater can read");
        }

        return SourceValue.Found(
            string.Join(',', urls.Select(url => GetPort(url)!.Value).Distinct()),
            source);
    }

    private static string[] SplitUrls(string urls) =>
        urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Names match ignoring case and the first match is returned. An element that is not an object
    /// yields null, so EnumerateObject never sees a non-object.
    /// </summary>
    private static JsonElement? GetProperty(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// The URL of every endpoint of <c>Endpoints</c>; an empty array, when
    /// the endpoints are configured in some other way.
    /// </summary>
    private static string[] GetEndpointUrls(JsonElement root)
    {
        // A missing Kestrel section, a missing Endpoints key, or an Endpoints value that is not an
        // object all give no URLs.
        JsonElement? kestrel = GetProperty(root, "Kestrel");
        JsonElement? endpoints = kestrel is { } section && GetProperty(section, "Endpoints") is { } found
            ? found
            : null;

        if (endpoints is not { ValueKind: JsonValueKind.Object } sections)
        {
            return Array.Empty<string>();
        }

        // Endpoints without a string Url are skipped, so if no endpoint has one, the section
        // counts as unset and later sources are tried.
        return sections.EnumerateObject()
            .Select(endpoint => GetProperty(endpoint.Value, "Url"))
            .Where(url => url is { ValueKind: JsonValueKind.String })
            .Select(url => url!.Value.GetString())
            .OfType<string>()
            .ToArray();
    }

    private static string[] GetSettingUrls(JsonElement root)
    {
        // A Urls value that is not a string counts as unset.
        if (GetProperty(root, "Urls") is not { ValueKind: JsonValueKind.String } urls)
        {
            return Array.Empty<string>();
        }

        return SplitUrls(urls.GetString()!);
    }

    /// <summary>
    /// The ports an application settings file sets with the
    /// <c>Kestrel:Endpoints</c> section and with <c>Urls</c>. Both are
    /// <c>null</c>, when the file is missing, and each is <c>null</c>, when
    /// the file does not set it; the first names the file as unreadable,
    /// when it fails to parse.
    /// </summary>
    private static (SourceValue? Ports, SourceValue? Urls) ReadAppSettings(string path)
    {
        // A missing file sets nothing, which is different from a file that exists but fails to
        // parse or read.
        if (!File.Exists(path))
        {
            return (null, null);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path), AppSettingsOptions);
            JsonElement root = document.RootElement;
            return (
                ReadPorts(GetEndpointUrls(root), $"{path}: Kestrel:Endpoints"),
                ReadPorts(GetSettingUrls(root), $"{path}: Urls"));
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // On failure the Urls slot stays null; callers find the failure through the first
            // slot's IsFound.
            return (SourceValue.Unreadable(path, path, exception), null);
        }
    }

    /// <summary>
    /// The application settings file of the environment of the site: its
    /// <c>appsettings.&lt;environment&gt;.json</c>. <c>null</c>, when the
    /// file is missing or sets neither the ports nor the URL of the site;
    /// the file, when it is unreadable, or sets them.
    /// </summary>
    private static SourceValue? CheckEnvironmentAppSettings(string webRootDirectory, string environmentName)
    {
        // For the environment 'Staging' this is appsettings.Staging.json in the web root.
        string path = Path.Combine(webRootDirectory, $"appsettings.{environmentName}.json");
        (SourceValue? ports, SourceValue? urls) = ReadAppSettings(path);

        // An unreadable file, or an Endpoints section with a URL that has no readable port, is
        // returned as it is.
        if (ports is not null && !ports.IsFound)
        {
            return ports;
        }

        // Any ports or URLs set here, even valid ones, stop the read, because only the base file
        // and the unit are followed. A file that sets neither is ignored.
        return ports is null && urls is null
            ? null
            : SourceValue.Missing(path, $"'{path}' of the '{environmentName}' environment sets the ports too");
    }

    /// <summary>
    /// The <c>ASPNETCORE_URLS</c> variable of the process.
    /// </summary>
    private SourceValue? ReadEnvironmentVariable()
    {
        // An unset or blank variable means this last source is absent.
        string? urls = _getEnvironmentVariable(UrlsVariableName);
        return string.IsNullOrWhiteSpace(urls)
            ? null
            : ReadPorts(SplitUrls(urls!), $"environment variable {UrlsVariableName}");
    }

    /// <summary>
    /// The environment the updater runs in: the environment variables
    /// ASP.NET Core itself reads, <c>ASPNETCORE_ENVIRONMENT</c> and
    /// <c>DOTNET_ENVIRONMENT</c>; <c>null</c>, when neither is set.
    /// </summary>
    private string? GetProcessEnvironmentName() =>
        EnvironmentNameVariables
            .Select(name => _getEnvironmentVariable(name))
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
            ?.Trim();

    /// <summary>
    /// A character of a name in a path: a letter, a digit, or one of the
    /// separators <c>-</c>, <c>.</c> and <c>_</c>.
    /// </summary>
    private static bool IsPathCharacter(char character) =>
        char.IsLetterOrDigit(character) || character is '-' or '.' or '_';

    /// <summary>
    /// A character that may stand before a path: neither a character of a
    /// name nor a path separator.
    /// </summary>
    private static bool IsPathStart(char character) => IsPathCharacter(character) is false && character is not ('/' or '\\');

    /// <summary>
    /// A line that names the host dll of the site as a whole path, and not
    /// as a part of a longer one.
    /// </summary>
    private static bool RunsSiteHost(string line, string root)
    {
        // Read trims the root's trailing separators, so for root '/srv/site' the search text is
        // '/srv/site/' followed by the host dll name.
        string hostPath = root + "/" + SiteHostFileName;
        int index = line.IndexOf(hostPath, StringComparison.Ordinal);
        while (index >= 0)
        {
            int after = index + hostPath.Length;
            // The character before the match must not continue a name or a path:
            // '/data/srv/site/…' is rejected for root '/srv/site', while a space, '=' or a quote
            // before it is accepted.
            bool boundaryBefore = index == 0 || IsPathStart(line[index - 1]);
            // The character after the match must not extend the file name, so a following '.bak'
            // or letter rejects it, while a space, a quote or the end of the line accepts it.
            bool boundaryAfter = after == line.Length || IsPathCharacter(line[after]) is false;
            if (boundaryBefore && boundaryAfter)
            {
                return true;
            }

            // The search resumes after this hit, so a later, well-bounded occurrence on the same
            // line is still found.
            index = line.IndexOf(hostPath, after, StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    /// A path of a directive, free of the quotes systemd allows around a
    /// value that contains the spaces of a Windows path.
    /// </summary>
    private static string GetUnitPath(string value) =>
        value.Trim().TrimStart('-').Trim('"', '\'').TrimEnd('/');

    /// <summary>
    /// A unit that runs the host of the site of <paramref name="root"/>:
    /// a command line that starts it, or the site as the working directory
    /// of the service.
    /// </summary>
    private static bool RunsSite(IEnumerable<string> lines, string root)
    {
        string? workingDirectory = null;
        bool executable = false;
        foreach (string line in lines)
        {
            // WorkingDirectory lines are set aside and not scanned for the dll; the last one wins.
            Match assignment = UnitAssignmentRegex().Match(line);
            if (assignment.Success && assignment.Groups["key"].Value == "WorkingDirectory")
            {
                workingDirectory = assignment.Groups["value"].Value;
                continue;
            }

            // Any other line, such as ExecStart= or Environment=, marks the unit once it names the
            // host dll.
            executable |= RunsSiteHost(line, root);
        }

        // The working directory is compared ordinally, so case must match. Quotes, systemd's
        // leading '-' and trailing '/' are removed first, so WorkingDirectory=-"/srv/site/"
        // matches root '/srv/site'.
        return executable
               || (workingDirectory is not null
                   && string.Equals(GetUnitPath(workingDirectory), root, StringComparison.Ordinal));
    }

    /// <summary>
    /// The directive lines of a unit file, free of the comments and the
    /// empty lines.
    /// </summary>
    private static string[] GetUnitLines(string unitText) =>
        [
            ..unitText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => line[0] != '#' && line[0] != ';'),
        ];

    /// <summary>
    /// Adds the directive lines of a unit file, and of its drop-ins, to the
    /// lines of the unit: an empty <c>ExecStart=</c> or <c>Environment=</c>
    /// clears the earlier assignments of the directive, as in systemd.
    /// </summary>
    private static void AddUnitLines(List<string> target, IEnumerable<string> lines)
    {
        foreach (string line in lines)
        {
            Match assignment = UnitAssignmentRegex().Match(line);
            string? key = assignment.Success ? assignment.Groups["key"].Value : null;
            // An empty ExecStart= or Environment=, as a drop-in may write, is not kept. Instead it
            // removes every earlier line with that key.
            if (key is "ExecStart" or "Environment"
                && string.IsNullOrWhiteSpace(assignment.Groups["value"].Value))
            {
                // StartsWith is only a quick prefilter; the regex makes sure the key is exactly
                // this one, so an empty ExecStart= leaves ExecStartPre= lines in place.
                target.RemoveAll(existing =>
                    existing.StartsWith(key, StringComparison.Ordinal)
                    && UnitAssignmentRegex().Match(existing).Groups["key"].Value == key);
                continue;
            }

            // All other lines are kept in order, including empty assignments of other keys and
            // section headers.
            target.Add(line);
        }
    }

    /// <summary>
    /// The files of a directory; an empty sequence, when the directory is
    /// missing or fails to list.
    /// </summary>
    private static IEnumerable<string> GetFiles(string directory, string pattern)
    {
        if (string.IsNullOrWhiteSpace(directory) || Directory.Exists(directory) is false)
        {
            return Array.Empty<string>();
        }

        try
        {
            // Files are sorted ordinally, so the result does not depend on the order in which the
            // file system lists them.
            return Directory.GetFiles(directory, pattern).Order(StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A directory that cannot be listed counts as empty, so the whole read does not fail.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The directive lines of a unit file and of its drop-ins. The drop-ins
    /// follow after the unit file: their settings win, as systemd applies
    /// drop-ins in this order.
    /// </summary>
    private List<string> ReadUnitLines(string unitPath)
    {
        List<string> lines = [];
        // File.ReadAllText may throw here; FindSiteUnits catches the IO errors and skips the unit.
        AddUnitLines(lines, GetUnitLines(File.ReadAllText(unitPath)));

        // For 'site.service' the drop-in directory is 'site.service.d' in each unit directory.
        string dropInDirectoryName = Path.GetFileName(unitPath) + ".d";
        SortedDictionary<string, string> dropIns = new(StringComparer.Ordinal);
        foreach (string directory in _systemdUnitDirectories)
        {
            foreach (string path in GetFiles(Path.Combine(directory, dropInDirectoryName), "*.conf"))
            {
                // TryAdd keeps the first directory's file of a given name. The sorted dictionary
                // then orders all drop-ins by file name across directories, so 10-a.conf comes
                // before 20-b.conf.
                dropIns.TryAdd(Path.GetFileName(path), path);
            }
        }

        foreach (string path in dropIns.Values)
        {
            // Each drop-in goes through AddUnitLines, so its empty ExecStart= or Environment=
            // clears the lines of the unit file and of earlier drop-ins.
            AddUnitLines(lines, GetUnitLines(File.ReadAllText(path)));
        }

        return lines;
    }

    /// <summary>
    /// The value of the last line that matches the pattern; <c>null</c>,
    /// when no line does. Systemd applies a setting from every unit file in
    /// the order its drop-ins load, and the last setting wins.
    /// </summary>
    private static string? FindLastValue(IEnumerable<string> lines, Regex regex) =>
        lines.Select(line => regex.Match(line)).Where(match => match.Success).Select(match => match.Groups["value"].Value).LastOrDefault();

    /// <summary>
    /// The ports of the addresses a set of directive lines of a unit bind
    /// to; <c>null</c>, when none of them set the addresses.
    /// </summary>
    private static SourceValue? FindUnitPorts(IEnumerable<string> lines, Regex regex, string unitPath)
    {
        string? value = FindLastValue(lines, regex);
        // The unit path is only a source label. Read passes null only when there is no unit, and
        // then there are no lines, so value is null and it is never used.
        return value is null ? null : ReadPorts(SplitUrls(value), unitPath);
    }

    /// <summary>
    /// Every service unit that runs the site, each with the directive lines
    /// of the unit and its drop-ins: systemd loads a unit from the first
    /// directory that has it.
    /// </summary>
    private List<(string UnitPath, List<string> Lines)> FindSiteUnits(string root)
    {
        List<(string UnitPath, List<string> Lines)> units = [];
        HashSet<string> namesSeen = new(StringComparer.Ordinal);
        // Directories are visited in the given order, and that order decides which copy of a unit
        // name is read.
        foreach (string path in _systemdUnitDirectories.SelectMany(directory => GetFiles(directory, "*.service")))
        {
            // The name is recorded before the read, so an earlier copy shadows later ones even
            // when it does not run the site or fails to read.
            if (namesSeen.Add(Path.GetFileName(path)) is false)
            {
                continue;
            }

            try
            {
                List<string> lines = ReadUnitLines(path);
                // Every matching unit is collected, not only the first, so Read can refuse when
                // more than one unit runs the site.
                if (RunsSite(lines, root))
                {
                    units.Add((path, lines));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A unit that cannot be read is skipped.
            }
        }

        return units;
    }

    /// <summary>
    /// Why the ports of a unit cannot be read: the unit reads variables
    /// from a file, or sets the Kestrel endpoints of the process itself;
    /// <c>null</c>, when it does neither.
    /// </summary>
    private static SourceValue? CheckSiteUnit(string unitPath, IReadOnlyCollection<string> lines)
    {
        // Any EnvironmentFile= line, even an empty one, ends the read, because variables from that
        // file could set the URLs or the environment.
        if (lines.Any(line => UnitAssignmentRegex().Match(line).Groups["key"].Value == "EnvironmentFile"))
        {
            return SourceValue.Missing(unitPath, $"the systemd unit '{unitPath}' reads variables from a file ('EnvironmentFile='), which the updater does not read");
        }

        // A unit that sets Kestrel endpoints itself matches anywhere on a line, ignoring case, for
        // example Kestrel__Endpoints__Http__Url inside Environment=.
        if (lines.Any(line => UnitKestrelSettingRegex().IsMatch(line)) is false)
        {
            return null;
        }

        return SourceValue.Missing(unitPath, $"the systemd unit '{unitPath}' sets Kestrel endpoints itself");
    }

    /// <summary>
    /// The ports of a site, as a comma-separated list, or why they are
    /// unknown.
    /// </summary>
    public SourceValue Read(string webRootDirectory)
    {
        // The base file's Kestrel:Endpoints outranks every other source, so an unreadable file or
        // a bad URL there ends the read at once.
        string appSettingsPath = Path.Combine(webRootDirectory, SiteLayout.NetAppSettingsFileName);
        (SourceValue? appSettingsPorts, SourceValue? appSettingsUrls) = ReadAppSettings(appSettingsPath);

        if (appSettingsPorts is not null && appSettingsPorts.IsFound is false)
        {
            return appSettingsPorts;
        }

        // Trailing separators are removed so that '/srv/site/' and '/srv/site' find the same
        // units. A root of just '/' becomes empty, and then no unit is searched.
        string root = webRootDirectory.TrimEnd('/', '\\');
        List<(string UnitPath, List<string> Lines)> siteUnits = root.Length == 0 ? [] : FindSiteUnits(root);
        // With several units the reader cannot tell which settings apply, so it lists all their
        // paths as the source.
        if (siteUnits.Count > 1)
        {
            string units = string.Join(", ", siteUnits.Select(unit => $"'{Path.GetFileName(unit.UnitPath)}'"));
            return SourceValue.Missing(
                string.Join(", ", siteUnits.Select(unit => unit.UnitPath)),
                $"several systemd units run the site: {units}");
        }

        (string? unitPath, List<string> unitLines) = siteUnits.Count == 1 ? siteUnits[0] : (null, new List<string>());
        // Without a unit, unitPath is null and unitLines is empty, so the unit check here and the
        // unit sources below do nothing.
        if (unitPath is not null && CheckSiteUnit(unitPath, unitLines) is { } badSiteUnit)
        {
            return badSiteUnit;
        }

        // The name comes from the last environment assignment in the unit, then from the updater's
        // own process variables, then 'Production'.
        string environmentName = FindLastValue(unitLines, UnitEnvironmentNameRegex())
            ?? GetProcessEnvironmentName()
            ?? DefaultEnvironmentName;

        // An environment file that sets ports or URLs stops the read, even when the base file has
        // already found ports.
        if (CheckEnvironmentAppSettings(webRootDirectory, environmentName) is { } badEnvironment)
        {
            return badEnvironment;
        }

        return appSettingsPorts
               ?? FindUnitPorts(unitLines, UnitUrlsArgumentRegex(), unitPath!)
               ?? appSettingsUrls
               ?? FindUnitPorts(unitLines, UnitUrlsVariableRegex(), unitPath!)
               ?? ReadEnvironmentVariable()
               ?? SourceValue.Missing(
                   $"{appSettingsPath}, systemd, {UrlsVariableName}",
                   $"neither appsettings.json ('Kestrel:Endpoints', 'Urls'), nor a systemd unit of the site, nor {UrlsVariableName} sets the ports of the site");
    }

    /// <summary>
    /// The ports of a comma-separated list; <c>null</c>, when a part of the
    /// list is not a valid port.
    /// </summary>
    public static string? NormalizePorts(string ports)
    {
        List<int> normalized = [];
        // Entries are trimmed but empty ones are kept, so ' 80 , 443' gives '80,443', while
        // '80,,443' or an empty string gives null.
        foreach (string part in ports.Split(',', StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int port)
                is false
                || port <= 0 || port > MaxPort)
            {
                return null;
            }

            normalized.Add(port);
        }

        // Order and duplicates are kept; only spaces and leading zeros go, so '080, 80' gives
        // '80,80'.
        return string.Join(',', normalized);
    }
}
