/*
 * Abstract base for steps that run SQL through a repository chosen by the subclass. The
 * constructor reads TimeOut, FileName and SQLCommand, loads the script text once, and captures the
 * site's connection string. ExecuteInternal then sends that script with the timeout. A file name
 * takes precedence over an inline command and also becomes the operation name.
 */
using System;
using System.IO;
using System.Text.Json;
using Sellezo.Updater.DbRepositories;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario;

public abstract class ScenarioStepInvokeDb : ScenarioStep
{
    protected readonly string _filePath;
    protected readonly string _sqlCommand;
    protected readonly int? _timeOut;
    protected readonly string _connectionString;
    protected string _script;
    protected abstract BaseDbRepository Repository { get; }
    public bool WriteOutput { get; set; } = true;

    public ScenarioStepInvokeDb(
        JsonElement step,
        BaseSiteInfo siteInfo,
        BasePkgInfo pkgInfo
    ) : base(step, siteInfo, pkgInfo)
    {
        var timeOutParam = GetParameter("TimeOut");
        // A blank TimeOut becomes null and is passed on as such; "300" becomes 300. A non-numeric
        // value makes Convert.ToInt32 throw while the step is being constructed.
        _timeOut = !string.IsNullOrWhiteSpace(timeOutParam)
            ? Convert.ToInt32(timeOutParam)
            : null;

        _filePath = GetParameter("FileName");
        _sqlCommand = GetParameter("SQLCommand");
        // Must come after _filePath and _sqlCommand are assigned, since LoadScript reads both.
        _script = LoadScript();

        _connectionString = SiteInfo.ConnectionString;
    }

    public override string OperationName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_filePath))
            {
                return Path.GetFileName(_filePath);
            }

            return "invoke DB query";
        }
    }

    /// <summary>
    /// A read failure is stored as the step's failure result, preferring the inner exception, and
    /// an empty script is returned so construction still completes. With neither parameter set, the
    /// script is also empty.
    /// </summary>
    private string LoadScript()
    {
        try
        {
            var script = string.Empty;
            if (!string.IsNullOrWhiteSpace(_filePath))
            {
                script = File.ReadAllText(_filePath);
            }
            else if (!string.IsNullOrWhiteSpace(_sqlCommand))
            {
                script = _sqlCommand;
            }

            return script;
        }
        catch (Exception e)
        {
            Result = ScenarioStepResult.Failure(e.InnerException ?? e);

            return string.Empty;
        }
    }

    protected override bool ExecuteInternal()
    {
        return ExecuteSql(_connectionString, _script, _timeOut);
    }

    /// <summary>
    /// Uses the repository overload without a connection string; errors are logged and then
    /// rethrown to the caller.
    /// </summary>
    public virtual string ExecuteScalarSql()
    {
        try
        {
            return Repository.ExecuteScalarSql(_script).ToString();
        }
        catch (Exception e)
        {
            LogError(e);
            throw;
        }
    }

    public virtual string ExecuteScalarSql(string connectionString, string script, int? timeOut = null)
    {
        return Repository.ExecuteScalarSql(connectionString, script, timeOut).ToString();
    }

    /// <summary>
    /// Returns true whenever the repository call does not throw; exceptions propagate out
    /// unchanged.
    /// </summary>
    public virtual bool ExecuteSql(string connectionString, string script, int? timeOut = null)
    {
        Repository.ExecuteSql(connectionString, script, timeOut);
        return true;
    }
}
