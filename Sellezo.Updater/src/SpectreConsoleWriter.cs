/*
 * Prints colored lines and status spinners through Spectre.Console's AnsiConsole. WriteLine wraps
 * the text in a color markup tag after normalizing the color name. WriteProgress runs a callback
 * inside a spinner status and hands it a context whose Status call changes the spinner text. A
 * thread-static field records the active context, so a nested call reuses the running spinner
 * instead of starting a second one.
 */
using System;
using Spectre.Console;

namespace Sellezo.Updater;

/// <summary>
/// Spectre console
/// </summary>
public class SpectreConsoleWriter : IConsoleWriter
{
    /// <summary>
    /// Normalizes the color string by removing underscores and hyphens
    /// </summary>
    private static string NormalizeColor(string c) => string.IsNullOrWhiteSpace(c) ?
        "white" :
        c.Replace("_", "").Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Writes to console line
    /// </summary>
    public void WriteLine(string text, string color)
    {
        // Null, empty and whitespace-only text all end up here.
        if (string.IsNullOrWhiteSpace(text))
        {
            // Spectre's MarkupLine requires non-null, non-empty markup.
            // For empty input, write a plain blank line instead.
            AnsiConsole.WriteLine();
            return;
        }

        // The color is normalized first, so "dark_red" and "Dark-Red" both become "darkred". The
        // text is read as markup, so callers must escape brackets themselves, as
        // ExtendedConsole.FormatOutput does.
        AnsiConsole.MarkupLine($"[{NormalizeColor(color)}]{text}[/]");
    }

    [ThreadStatic]
    private static IProgressContext? _currentProgressContext;

    /// <summary>
    /// Display spinner with progress text
    /// </summary>
    public void WriteProgress(Action<IProgressContext>? action)
    {
        if (action is null)
            return;

        // Check if we're already inside a progress context to avoid nested progress contexts
        if (_currentProgressContext is not null)
        {
            // A nested call runs the action directly with the outer context, so its status updates
            // replace the outer spinner's text.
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
                    // The field is cleared in finally, so an exception thrown by the action cannot
                    // leave a stale context on this thread.
                    _currentProgressContext = null;
                }
            });
    }

    /// <summary>
    /// A class that acts as context
    /// </summary>
    public sealed class SpectreProgressContext(StatusContext ctx) : IProgressContext
    {
        /// <summary>
        /// Updates context message
        /// </summary>
        public void Status(string status) => ctx.Status(status);
    }
}
