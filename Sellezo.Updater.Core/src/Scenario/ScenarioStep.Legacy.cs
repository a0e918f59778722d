using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text.Json;
using Sellezo.Updater.Configuration;
using Sellezo.Updater.InstallPackages;

namespace Sellezo.Updater.Scenario
{
    /// <summary>
    /// Base step class.
    /// </summary>
    public abstract class ScenarioStep
    {
        private const string ScenarioStepPrefix = "ScenarioStep";
        private const string ScenarioEnvironment = "onsite";
        private const bool ConditionDefaultValue = true;
        private const ErrorAction DefaultErrorAction = ErrorAction.StopProcess;

        protected BaseSiteInfo SiteInfo;
        protected BasePkgInfo PkgInfo;

        protected abstract bool ExecuteInternal();

        public virtual string OperationName => string.Empty;

        public virtual ErrorAction ErrorAction { get; set; }

        public JsonElement Environment { get; set; }

        public JsonElement Condition { get; set; }

        public int Index { get; set; }

        public int Total { get; set; }

        public string Position => $"({Index + 1}/{Total})";

        public bool HasError => !Result.IsSuccess && !ErrorAction.Equals(ErrorAction.Continue) && !Skip();

        protected Dictionary<string, string> Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ScenarioStepResult Result { get; set; } = new ScenarioStepResult(true, "");

        public static IUpdaterLogger Logger { get; set; } = new NoOpLogger();

        public static IFeatureProvider FeatureProvider { get; set; } = new NoOpFeatureProvider();

        public static IList<Assembly> AdditionalSearchAssemblies { get; } = new List<Assembly>();

        protected ScenarioStep(JsonElement step, BaseSiteInfo siteInfo, BasePkgInfo pkgInfo)
        {
            SiteInfo = siteInfo;
            PkgInfo = pkgInfo;
            JsonElement paramsObject = step
                .GetJsonPropertyIgnoreCase("Params").Value;
            Parameters = ParseParameters(paramsObject);
            LoadEnvironment(step);
            LoadCondition(step);
            LoadErrorAction(step);
        }

        #region Load Properties

        /// <summary>
        /// Load current step environment from json.
        /// </summary>
        /// <param name="step">Json step.</param>
        private void LoadEnvironment(JsonElement step)
        {
            this.Environment = step.GetJsonPropertyIgnoreCase("Environment").Value;
        }

        /// <summary>
        /// Checks the execution condition by the installation environment.
        /// </summary>
        /// <returns>True, if the step needs to be applied in the current environment.</returns>
        private bool GetEnvironmentCondition()
        {
            if (this.Environment.ValueKind == JsonValueKind.Undefined)
            {
                return true;
            }

            return this.Environment.EnumerateArray()
                .Any(env => ScenarioEnvironment.Equals(env.GetString()));
        }

        /// <summary>
        /// Load current value from json.
        /// </summary>
        /// <param name="step">Json step.</param>
        private void LoadCondition(JsonElement step)
        {
            this.Condition = step.GetJsonPropertyIgnoreCase("Condition").Value;
        }

        /// <summary>
        /// Gets the execution condition.
        /// </summary>
        /// <exception cref="FormatException"></exception>
        /// <returns>True, if the step needs to be fulfilled.</returns>
        private bool GetCondition()
        {
            if (this.Condition.ValueKind == JsonValueKind.Undefined)
            {
                return true;
            }
            string conditionString = this.Condition.GetString();
            try
            {
                return bool.Parse(conditionString);
            }
            catch
            {
                Logger.WriteLineError($"Can't parse Condition value [{conditionString}]");
                throw;
            }
        }

        private void LoadErrorAction(JsonElement step)
        {
            string errorActionString = step.GetStringIgnoreCaseOrNull("ErrorAction");
            this.ErrorAction = errorActionString.TryGetValue(DefaultErrorAction);
        }

        #endregion Load Properties

        #region Extended Json methods

        /// <summary>
        /// Get json step type.
        /// </summary>
        /// <param name="step">Json step.</param>
        /// <exception cref="NotSupportedException">Step type is not supported.</exception>
        /// <returns>The step type.</returns>
        private static Type GetStepType(JsonElement step)
        {
            string typeValueString = step.GetStringIgnoreCase("Type");
            string stepTypeName = ScenarioStepPrefix + typeValueString;
            Type stepType = new[] { typeof(ScenarioStep).Assembly }
                .Concat(AdditionalSearchAssemblies)
                .Distinct()
                .Select(assembly =>
                    SafeGetTypes(assembly)
                        .FirstOrDefault(t => string.Equals(t.Name,stepTypeName, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(t => t != null) ?? throw new NotSupportedException($"Unsupported scenario step: {typeValueString}");

            return stepType;
        }

        private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch
            {
                return Array.Empty<Type>();
            }
        }

        /// <summary>
        /// Parse parameters into a dictionary.
        /// </summary>
        /// <param name="paramsObject">Json Params.</param>
        /// <returns>The settings dictionary.</returns>
        protected static Dictionary<string, string> ParseParameters(JsonElement paramsObject)
        {
            if (paramsObject.ValueKind == JsonValueKind.Undefined)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            return paramsObject.EnumerateObject()
                .ToDictionary(p => p.Name,
                            p => p.Value.ToString(),
                            StringComparer.OrdinalIgnoreCase);
        }

        #endregion Extended Json methods

        /// <summary>
        /// Gets the step argument value with corresponding substitution.
        /// </summary>
        /// <param name="name">The name of parameter.</param>
        /// <returns>The parameter value.</returns>
        protected string GetParameter(string name)
        {
                return Parameters.FirstOrDefault(param =>
                    param.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        /// <summary>
        /// Gets the parameter as array.
        /// </summary>
        /// <param name="argumentName">The argument name.</param>
        protected string[] GetParameterAsArray(string argumentName)
        {
            string value = this.GetParameter(argumentName);
            if (string.IsNullOrWhiteSpace(value)) {
                return Array.Empty<string>();
            }
            try
            {
                var jsonValue = JsonSerializer.Deserialize<JsonElement>(value);
                string[] arrayValue = JsonSerializer.Deserialize<string[]>(jsonValue);
                return arrayValue;
            }
            catch
            {
                return new[] { value };
            }
        }

        /// <summary>
        /// Logs error.
        /// </summary>
        /// <param name="ex">The message.</param>
        protected virtual void LogError(Exception ex)
        {
            Logger.WriteLineError(ex.Message ?? "");
            Logger.WriteFile(ex.Message + "\n" + ex.StackTrace, this.GetLogPath());
        }

        /// <summary>
        /// Logs error.
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void LogError(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            Logger.WriteLineError(message);
            Logger.WriteFile(message, this.GetLogPath());
        }

        /// <summary>
        /// Logs warning.
        /// </summary>
        /// <param name="message">The message.</param>
        protected virtual void LogWarning(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            Logger.WriteLineWarning(message);
            Logger.WriteFile(message, this.GetLogPath());
        }

        /// <summary>
        /// Return the path to the log file.
        /// </summary>
        /// <returns>The path to the log file.</returns>
        protected virtual string GetLogPath()
        {
            string logDirectory = this.PkgInfo.LogDirectory;
            string fileName = $"log_{DateTime.Now:yyyyMMdd_HHmmss}_{this.OperationName}.txt";
            return Path.Combine(logDirectory, fileName);
        }

        /// <summary>
        /// Executes the step changing the necessary settings.
        /// </summary>
        /// <returns>True if step runs successfully.</returns>
        public bool Execute()
        {
            if (Skip())
            {
                Logger.WriteLineWarning($"{Position} Skipping step '{OperationName}'\n");
                return true;
            }
            try
            {
                BeforeExecute();
                if (!Result.IsSuccess)
                {
                    return false;
                }
                bool result = ExecuteInternal();
                Result = new ScenarioStepResult(result, "");
                return result;
            }
            catch (Exception ex)
            {
                Result = ScenarioStepResult.Failure(ex);
                return false;
            }
            finally
            {
                AfterExecute();
            }
        }

        public virtual void BeforeExecute()
        {
            string message = $"{Position} Processing step '{OperationName}'";
            Logger.WriteLineDebug(message);
        }

        public virtual void AfterExecute()
        {
            if (!Result.IsSuccess)
            {
                LogError(Result.ErrorDescription);
            }

            string message = $"{Position} Step '{OperationName}' result: '{Result.Status}'\n";

            Logger.WriteLineDebug(message);
        }

        /// <summary>
        /// Creates the step.
        /// </summary>
        /// <param name="step">The json step.</param>
        /// <returns>The new object of the step.</returns>
        public static ScenarioStep CreateStep(JsonElement step, ISiteInfo siteInfo, IPkgInfo pkgInfo) {
            Type type = GetStepType(step);
            try
            {
                var stepObject = (ScenarioStep)Activator.CreateInstance(type, step, siteInfo, pkgInfo);
                return stepObject;
            }
            catch (Exception ex)
            {
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// Checks if the step should be ignored.
        /// </summary>
        /// <returns>True, if it's necessary to ignore the step.</returns>
        public virtual bool Skip()
        {
            bool notInCurrentEnvironment = !GetEnvironmentCondition();
            return !GetCondition() || notInCurrentEnvironment;
        }

    }
}
