/*
 * Runs a PowerShell script file through PowerShellExecutor, passing the FunctionName and Arguments
 * parameters. The file is read in the constructor, so an unreadable file fails when the step is
 * built rather than when it runs. ExecuteInternal discards the scalar result and reports success.
 */
using System.IO;
using System.Text.Json;
using Sellezo.Updater.InstallPackages;
using Sellezo.Updater.PowerShell;

namespace Sellezo.Updater.Scenario;

public class ScenarioStepPowerShell : ScenarioStep
{
    private readonly string _filePath;
    private readonly string _functionName;
    private readonly string[] _arguments;
    private readonly string _script;

    public override string OperationName => Path.GetFileName(_filePath);
    public bool WriteOutput { get; set; } = true;

    public ScenarioStepPowerShell(
        JsonElement step,
        BaseSiteInfo siteInfo,
        BasePkgInfo pkgInfo
    ) : base(step, siteInfo, pkgInfo)
    {
        _filePath = GetParameter("FileName");
        _functionName = GetParameter("FunctionName");
        _arguments = GetParameterAsArray("Arguments");
        _script = File.ReadAllText(_filePath);
    }

    protected override bool ExecuteInternal()
    {
        ExecuteScalarPowerShell();
        return true;
    }

    /// <summary>
    /// Errors are logged and rethrown, so callers still see the failure.
    /// </summary>
    public string ExecuteScalarPowerShell()
    {
        try
        {
            return PowerShellExecutor.ExecuteScalarScript(_script, _arguments, _functionName);
        }
        catch (System.Exception e)
        {
            LogError(e);
            throw;
        }
    }
}
