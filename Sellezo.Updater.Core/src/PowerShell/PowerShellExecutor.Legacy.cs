using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;

namespace Sellezo.Updater.PowerShell
{
    public static class PowerShellExecutor
    {
        public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

        private static string GetValueFromPsObject(PSObject psObject) => psObject.BaseObject?.ToString()?.Trim();

        private static string GetValueFromPsCollection(Collection<PSObject> psCollection) => string.Join("\r\n", psCollection?.Select(GetValueFromPsObject) ?? Array.Empty<string>());


        private static Collection<PSObject> ExecuteScript(string script, string[] parameters, string functionName = "", bool outString = false)
        {
            using var powerShell = System.Management.Automation.PowerShell.Create();
            try
            {
                PrepareScript(powerShell, script, parameters, functionName, outString);
                return InvokeWithProgress(powerShell);
            }
            catch (Exception ex)
            {
                throw CreateAggregatedErrorException(powerShell, ex);
            }
        }

        private static void PrepareScript(System.Management.Automation.PowerShell powerShell, string script, string[] parameters, string functionName, bool outString)
        {
            powerShell.AddScript(script);
            if (!string.IsNullOrWhiteSpace(functionName))
            {
                powerShell.Invoke();
                powerShell.Commands.Clear();
                powerShell.AddCommand(functionName);
            }

            if (parameters?.Length > 0)
            {
                powerShell.AddParameters(parameters);
            }

            if (outString)
            {
                powerShell.AddCommand("Out-String");
            }

            SubscribeToScriptOutput(powerShell);
        }

        private static Collection<PSObject> InvokeWithProgress(System.Management.Automation.PowerShell powerShell)
        {
            var output = new Collection<PSObject>();
            Logger.WriteLineProgressWithSpinner(ctx =>
            {
                SubscribeToProgressStream(powerShell, ctx);
                output = powerShell.Invoke();
            });
            return output;
        }

        private static void SubscribeToProgressStream(System.Management.Automation.PowerShell powerShell, IProgressContext ctx)
        {
            powerShell.Streams.Progress.DataAdded += (_, e) =>
            {
                var progress = powerShell.Streams.Progress[e.Index];
                ctx.Status(progress.StatusDescription ?? "Processing...");
            };
        }

        private static Exception CreateAggregatedErrorException(System.Management.Automation.PowerShell powerShell, Exception ex)
        {
            var errorStream = powerShell.Streams.Error;
            return new Exception(
                errorStream.Count > 0
                    ? errorStream.Select(error => error.Exception.Message).Aggregate((stack, err) => $"{stack}\r\n{err}")
                    : ex.Message);
        }

        private static void SubscribeToScriptOutput(System.Management.Automation.PowerShell powerShell)
        {
            Subscribe(powerShell.Streams.Information, record => Logger.WriteLineInfo(record.ToString()));
            Subscribe(powerShell.Streams.Warning, record => Logger.WriteLineWarning(record.ToString()));
            Subscribe(powerShell.Streams.Error, record => Logger.WriteLineError(record.ToString()));
        }

        private static void Subscribe<T>(PSDataCollection<T> stream, Action<T> handler) => stream.DataAdded += (_, e) =>
        {
            var record = stream[e.Index];
            handler(record);
        };

        public static Collection<PSObject> ExecuteFile(string filePath, string[] parameters, string functionName = "", bool outString = false) => ExecuteScript(File.ReadAllText(filePath), parameters, functionName, outString);

        public static string ExecuteScalarScript(string script, string[] parameters, string functionName = "", bool outString = false) => GetValueFromPsCollection(ExecuteScript(script, parameters, functionName, outString));
    }
}
