/*
 * Loads a site's web.config once and reads three attributes of /configuration/norlelia/db/general
 * into a WebConfigSettings. When the whole file fails (not found, unreadable, or no such section),
 * Unavailable fills all three properties with the same missing value and reason. Otherwise each
 * attribute is read on its own, so a missing or bad one leaves the others reported. Every value
 * carries a locator of the form "path: norlelia/db/general/@attribute" that names where it came
 * from.
 */
using System;
using System.IO;
using System.Xml;

namespace Sellezo.Updater.SiteEnvironment.Sources;

/// <summary>
/// The values read from a site's <c>web.config</c>'s <c>norlelia/db/general</c> section.
/// </summary>
/// <remarks>
/// Values are <see cref="SourceValue"/> values so a caller that is missing one - because the file it needed is
/// missing or unreadable, or the section is absent - can say which file was needed.
/// </remarks>
public sealed class WebConfigSettings
{
	/// <summary>
	/// The site connection string name, defaulting to "db" when the attribute is absent.
	/// </summary>
	public SourceValue ConnectionStringName { get; init; } = null!;

	/// <summary>
	/// The database engine name, derived from the engineType attribute.
	/// </summary>
	public SourceValue EngineType { get; init; } = null!;

	/// <summary>
	/// currentSchemaName attribute, unknown when absent.
	/// </summary>
	public SourceValue CurrentSchemaName { get; init; } = null!;
}

/// <summary>
/// Reads the database settings from a site's <c>web.config</c>.
/// </summary>
public static class WebConfigReader
{
	/// <summary>
	/// The absolute XPath selects the node; the shorter locator form below is only display text in
	/// sources and messages.
	/// </summary>
	private const string DbGeneralSettingsXPath = "/configuration/norlelia/db/general";
	private const string DbGeneralSettingsLocator = "norlelia/db/general";
	private const string DefaultConnectionStringName = "db";

	/// <summary>
	/// One SourceValue instance is shared by all three properties, because they all fail for the
	/// same reason.
	/// </summary>
	private static WebConfigSettings Unavailable(string source, string problem)
	{
		SourceValue value = SourceValue.Missing(source, problem);

		return new WebConfigSettings
		{
			ConnectionStringName = value,
			EngineType = value,
			CurrentSchemaName = value
		};
	}

	private static string GetLocator(string webConfigPath, string attributeName) =>
		$"{webConfigPath}: {DbGeneralSettingsLocator}/@{attributeName}";

	private static SourceValue ReadConnectionStringName(XmlElement settings, string webConfigPath)
	{
		string locator = GetLocator(webConfigPath, "connectionStringName");
		// XmlElement.GetAttribute returns an empty string for an absent attribute, so the
		// whitespace test below covers both absent and blank.
		string connectionStringName = settings.GetAttribute("connectionStringName");
		// The result is always found, never missing: an absent or blank attribute becomes "db",
		// and any other value is trimmed.
		string value = string.IsNullOrWhiteSpace(connectionStringName)
			? DefaultConnectionStringName
			: connectionStringName.Trim();

		return SourceValue.Found(value, locator);
	}

	/// <summary>
	/// engineType is a .NET type name (e.g. "Norlelia.Core.DB.MSSqlServer.MSSqlDBEngine,
	/// Norlelia.Core.DB, Version=..."); the engine name is the element before the class name in its dot-separated
	/// type name.
	///
	/// <para>Only the type name is read: the assembly part after the first comma is split off first.</para>
	/// </summary>
	private static SourceValue ReadEngineType(XmlElement settings, string webConfigPath)
	{
		string locator = GetLocator(webConfigPath, "engineType");
		string engineTypeAttribute = settings.GetAttribute("engineType");
		// An absent attribute gives "", which splits into a single part, so it falls to the
		// missing branch below; so does any name with fewer than three dot-separated parts or a
		// blank part before the class name.
		string[] engineTypeNameParts = engineTypeAttribute.Split(',')[0].Split('.');
		if (engineTypeNameParts.Length >= 3 && !string.IsNullOrWhiteSpace(engineTypeNameParts[^2]))
		{
			return SourceValue.Found(engineTypeNameParts[^2].Trim(), locator);
		}

		return SourceValue.Missing(locator,
			$"'engineType' in '{webConfigPath}' is '{engineTypeAttribute}', which does not " +
			$"name a Sellezo database engine");
	}

	private static SourceValue ReadCurrentSchemaName(XmlElement settings, string webConfigPath)
	{
		string locator = GetLocator(webConfigPath, "currentSchemaName");
		string currentSchemaName = settings.GetAttribute("currentSchemaName");
		// A blank attribute is treated the same as an absent one.
		if (!string.IsNullOrWhiteSpace(currentSchemaName))
		{
			return SourceValue.Found(currentSchemaName.Trim(), locator);
		}

		return SourceValue.Missing(locator,
			$"'{webConfigPath}' does not set 'currentSchemaName'");
	}

	/// <summary>
	/// Reads the site's <c>web.config</c> values, with each independently unknown rather than the whole
	/// read failing: a <c>web.config</c> whose <c>db/general</c> section omits one of them still reports
	/// the others, and a missing or unreadable file, or one without the section, hands the caller the
	/// reason each value is unknown.
	/// </summary>
	/// <param name="webConfigPath">
	/// The absolute path of the site's <c>web.config</c>, whether or not it exists.
	/// </param>
	public static WebConfigSettings Read(string webConfigPath)
	{
		// Checked first so that an absent file reads as "was not found" rather than surfacing as
		// an I/O error from Load.
		if (!File.Exists(webConfigPath))
		{
			return Unavailable(webConfigPath, $"'{webConfigPath}' was not found");
		}

		XmlElement? settings;
		try
		{
			XmlDocument webConfig = new XmlDocument();
			webConfig.Load(webConfigPath);
			// The result is null when the section is absent; that case is handled after the try,
			// so it is not mixed up with load errors.
			settings = webConfig.SelectSingleNode(DbGeneralSettingsXPath) as XmlElement;
		}
		catch (Exception ex) when (ex is XmlException || ex is IOException || ex is UnauthorizedAccessException)
		{
			// The unreadable value is built only to reuse its source and problem text for all
			// three properties.
			SourceValue unreadable = SourceValue.Unreadable(webConfigPath, webConfigPath, ex);
			return Unavailable(unreadable.Source, unreadable.Problem);
		}

		if (settings == null)
		{
			// The source here names the section inside the file, because the file itself was
			// loaded successfully.
			return Unavailable($"{webConfigPath}: {DbGeneralSettingsLocator}",
				$"'{webConfigPath}' has no '{DbGeneralSettingsLocator}' section");
		}

		// Each reader handles its own absent case, so one missing attribute does not hide the
		// other two.
		return new WebConfigSettings
		{
			ConnectionStringName = ReadConnectionStringName(settings, webConfigPath),
			EngineType = ReadEngineType(settings, webConfigPath),
			CurrentSchemaName = ReadCurrentSchemaName(settings, webConfigPath)
		};
	}
}
