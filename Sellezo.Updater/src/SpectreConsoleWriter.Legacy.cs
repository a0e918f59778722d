/*
 * Writes colored markup lines to the console and runs actions under a status spinner. A per-thread
 * static holds the active progress context, so a nested progress call on the same thread reuses
 * the running spinner instead of starting a second one.
 */
using Spectre.Console;

namespace Sellezo.Updater;

/// <summary>
/// IConsoleWriter implementation using Spectre.Console AnsiConsole.
/// </summary>
public class SpectreConsoleWriter : IConsoleWriter
{
    /// <summary>
    /// ThreadStatic gives each thread its own value, so other threads see null and start their own
    /// spinner.
    /// </summary>
    [ThreadStatic]
    private static IProgressContext _currentProgressContext;

    /// <summary>
    /// For example, "Dark_Red" becomes "darkred", and a blank color gives "white".
    /// </summary>
    private static string NormalizeColor(string c)
        => string.IsNullOrWhiteSpace(c) ? "white" : c.Replace("_", "").Replace("-", "").ToLowerInvariant();

    public void WriteLine(string text, string color)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            AnsiConsole.WriteLine();
        }
        else
        {
            // The text is used as markup unescaped, so callers escape it first, as
            // ExtendedConsole's FormatOutput does.
            AnsiConsole.MarkupLine($"[{NormalizeColor(color)}]{text}[/]");
        }
    }

    public void WriteProgress(Action<IProgressContext> action)
    {
        if (action is null)
        {
            return;
        }

        if (_currentProgressContext is not null)
        {
            action(_currentProgressContext);
            return;
        }

        AnsiConsole.Status()
            .Spinner(Spinner.Known.Default)
            .Start("Executing...", ctx =>
            {
                var progressContext = new SpectreProgressContext(ctx);
                _currentProgressContext = progressContext;
                try
                {
                    action(progressContext);
                }
                finally
                {
                    // Cleared in finally, even when the action throws, so later calls start a new
                    // spinner.
                    _currentProgressContext = null;
                }
            });
    }

    public sealed class SpectreProgressContext : IProgressContext
    {
        private readonly StatusContext _ctx;

        public SpectreProgressContext(StatusContext ctx) => _ctx = ctx;

        public void Status(string status) => _ = _ctx.Status(status);
    }
}
