/*
 * Reads one named connection string from an XML connection strings file and returns it as a
 * SourceValue. Otherwise it says why it cannot be had: the file is missing, malformed or
 * encrypted, lacks the entry, or holds an empty value.
 */
namespace Sellezo.Updater.SiteEnvironment.Sources;

using System.Xml;

/// <summary>
/// Reads a single connection string of a site from its connection strings file.
/// </summary>
public static class ConnectionStringsReader
{
    private const string SectionXPath = "//connectionStrings";
    private const string EntriesXPath = "//connectionStrings/add";

    public static SourceValue Read(string connectionStringsPath, string name)
    {
        // This label names both the file and the entry looked up, and every outcome uses it.
        string source = $"{connectionStringsPath}: <add name=\"{name}\">";
        if (File.Exists(connectionStringsPath) is false)
        {
            return SourceValue.Missing(source, $"'{connectionStringsPath}' was not found");
        }

        XmlDocument document = new();
        try
        {
            document.Load(connectionStringsPath);
        }
        catch (Exception exception) when (exception is XmlException or IOException or UnauthorizedAccessException)
        {
            return SourceValue.Unreadable(source, connectionStringsPath, exception);
        }

        // A configProtectionProvider attribute on the first connectionStrings element means the
        // entries are encrypted, so no entry is searched.
        string? configProtectionProvider = (document.SelectSingleNode(SectionXPath) as XmlElement)?
            .GetAttribute("configProtectionProvider");
        if (string.IsNullOrEmpty(configProtectionProvider) is false)
        {
            return SourceValue.Missing(source, $"'{connectionStringsPath}' is encrypted with '{configProtectionProvider}' and cannot be read");
        }

        // Names match ignoring case, and the first matching add element anywhere in the document
        // is used.
        XmlElement? entry = document.SelectNodes(EntriesXPath)?.OfType<XmlElement>()
            .FirstOrDefault(element => string.Equals(element.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            return SourceValue.Missing(source, $"'{connectionStringsPath}' has no '{name}' connection string");
        }

        string value = entry.GetAttribute("connectionString");
        // A missing connectionString attribute comes back from GetAttribute as an empty string, so
        // it is reported as empty too.
        return string.IsNullOrWhiteSpace(value) is false
            ? SourceValue.Found(value, source)
            : SourceValue.Missing(source, $"the '{name}' connection string in '{connectionStringsPath}' is empty");
    }
}
