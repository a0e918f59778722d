/*
 * Writes the site's database settings into the unpacked package's configuration files. The schema
 * name goes into the web config and the workspace console config. The main connection string goes
 * into the console config and the connection strings file, and the Redis connection string goes
 * into that file under 'redis'. GetValues supplies either real values or placeholders, depending
 * on a feature flag. Each helper loads, edits and saves its file on its own.
 */
using System.Xml;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.Prerequisites;

namespace Sellezo.Updater.InstallPackages.Validator;

public class TemplateValidator : IInstallPackageValidator
{
    public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();
    public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

    public bool Execute(IInstallPackage installPackage)
    {
        // With the 'UseInstallPackageNativeTemplate' feature the configuration files are left as they are.
        if (FeatureProvider.GetFeature("UseInstallPackageNativeTemplate"))
        {
            return true;
        }

        bool result = false;
        try
        {
            Logger.WriteLineDebug("\tTemplating");
            PrepareConfigFiles(installPackage);
            Logger.WriteLineInfo("\tTemplating: successful");
            result = true;
        }
        catch (Exception ex)
        {
            Logger.WriteLineError("\tTemplating: " + ex.Message);
        }

        return result;
    }

    private static string GetConnectionStringName(string filePath)
    {
        string xpath = "/configuration/norlelia/db/general/@connectionStringName";

        var xDoc = new XmlDocument();
        xDoc.Load(filePath);
        // A missing attribute makes SelectSingleNode return null and the next line throw, which
        // Execute reports as a failed templating.
        var node = xDoc.SelectSingleNode(xpath);
        return node.Value;
    }

    private static void SetCurrentSchemaName(string filePath, string value)
    {
        string xpath = "/configuration/norlelia/db/general/@currentSchemaName";

        var xDoc = new XmlDocument();
        xDoc.Load(filePath);
        var node = xDoc.SelectSingleNode(xpath);
        node.Value = value;
        xDoc.Save(filePath);
    }

    private static void SetConnectionString(string filePath, string name, string value)
    {
        // '//' finds the connectionStrings element at any depth. Only the first add entry with the
        // given name is changed.
        string xpath = $"//./connectionStrings/add[@name=\"{name}\"]/@connectionString";

        var xDoc = new XmlDocument();
        xDoc.Load(filePath);
        var node = xDoc.SelectSingleNode(xpath);
        node.Value = value;
        xDoc.Save(filePath);
    }

    private static (string CurrentSchemaName, string ConnectionString, string RedisConnectionString) GetValues(ISiteInfo siteInfo)
    {
        string currentSchemaName;
        string connectionString;
        string redisConnectionString;
        if (FeatureProvider.GetFeature("UseInstallPackageTemplateValues"))
        {
            Logger.WriteLineDebug("\tGets template values.");
            currentSchemaName = "#CurrentSchemaName#";
            connectionString = siteInfo.DbRepository.ConnectionStringTemplate;
            redisConnectionString = Redis.GetConnectionStringTemplate(siteInfo);
        }
        else
        {
            Logger.WriteLineDebug("\tGets real values from update configuration file.");
            currentSchemaName = siteInfo.CurrentSchemaName;
            connectionString = siteInfo.ConnectionString;
            redisConnectionString = Redis.GetConnectionString(siteInfo);
        }

        return (currentSchemaName, connectionString, redisConnectionString);
    }

    /// <summary>
    /// Writes the schema name and connection strings into the package configuration files.
    /// </summary>
    private static void PrepareConfigFiles(IInstallPackage installPackage)
    {
        ISiteInfo siteInfo = installPackage.SiteInfo;
        IPkgInfo pkgInfo = installPackage.PkgInfo;
        string webConfigFilePath = pkgInfo.WebConfigPath;
        string connStringsFilePath = pkgInfo.ConnectionStringsPath;

        string wcConfigFilePath = pkgInfo.WorkspaceConsole.ConfigFilePath;

        // Both entry names are read before any write, so a config without the attribute stops the
        // step before any file changes.
        string sectionName = GetConnectionStringName(webConfigFilePath);
        string redisSectionName = "redis";

        string wcSectionName = GetConnectionStringName(wcConfigFilePath);

        (string currentSchemaName, string connectionString, string redisConnectionString) = GetValues(siteInfo);

        SetCurrentSchemaName(webConfigFilePath, currentSchemaName);
        SetCurrentSchemaName(wcConfigFilePath, currentSchemaName);

        // The console config uses its own entry name, read from its own file, which may differ
        // from the web app's.
        SetConnectionString(wcConfigFilePath, wcSectionName, connectionString);

        // The connection strings file is separate from the web config; the entry changed here is
        // the one the web config names.
        SetConnectionString(connStringsFilePath, sectionName, connectionString);
        SetConnectionString(connStringsFilePath, redisSectionName, redisConnectionString);
    }
}
