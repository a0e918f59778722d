/*
 * Prints a resolved environment: one table row per value with its origin and source, then each
 * value a command cannot do without, with its problem and the remedy that fixes it. The resolver
 * masks the secret values before they reach a row, so the rows are printed as they are.
 */
namespace Sellezo.Updater.SiteEnvironment;

using System.Collections.Generic;
using System.Linq;

public static class EnvironmentReport
{
    private static readonly string[] Headers = { "Setting", "Value", "Origin", "Source" };

    /// <summary>
    /// An unresolved value shows its problem in the Value column, so the table alone tells what
    /// is missing, also for values the current command does not need.
    /// </summary>
    public static void Show(ResolvedEnvironment environment, IUpdaterLogger logger)
    {
        logger.RenderTable(Headers, environment.Values
            .Select(value => (IReadOnlyList<string>)new[]
            {
                value.Key,
                value.IsResolved ? value.Value : $"(unresolved: {value.Problem})",
                value.Origin.ToString(),
                value.Source,
            })
            .ToArray());
    }

    public static void ShowProblems(IReadOnlyList<EnvironmentValue> problems, IUpdaterLogger logger)
    {
        logger.WriteLineError($"{problems.Count} setting(s) could not be resolved:");
        foreach (EnvironmentValue problem in problems)
        {
            string source = problem.Source == null ? string.Empty : $" ({problem.Source})";
            logger.WriteLineError($"\t{problem.Key}: {problem.Problem}{source}");
            if (problem.Remedy != null)
            {
                logger.WriteLineInfo($"\t\t{problem.Remedy}");
            }
        }
    }
}
