/*
 * Renders key/value tables and general multi-column tables with Spectre.Console, using the
 * configured table style, and copies each row to the extended log file. Each cell is redacted
 * once. That masked text goes both to StyleText for the console and to WriteAppendLogMasked for
 * the file, so both show the same masked text and nothing is redacted twice. Each table ends with
 * a blank log line, and all log lines are written before the table appears on the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Spectre.Console;
using Spectre.Console.Rendering;
using Sellezo.Updater.Common;

namespace Sellezo.Updater;

/// <summary>
/// Displays the table
/// </summary>
/// <example>
/// Sample:
/// ┌────────────────────────────────────────────┐ 
/// │  Property        |    Value                │
/// ├────────────────────────────────────────────│
/// │  Food            |  Version                │
/// └────────────────────────────────────────────┘
/// </example>
/// <remarks>
/// This statement is all that is needed to execute this util
/// <para>SystemInfoTable.Render(args);</para>
/// </remarks>
public static class SystemInfoTable
{
    /// <summary>  
    /// Renders arguments in a table.  
    /// </summary>  
    /// <param name="rows">Rows to be rendered in the table.</param>  
    public static void Render(IEnumerable<(string Key, string Value)>? rows)
    {
        // A null sequence gives a table that has only its header row.
        rows ??= Enumerable.Empty<(string, string)>();

        var tableStyle = ExtendedConsole.Config.TableStyle;

        var table = new Table
        {
            Border = TableBorder.Rounded,
            Expand = true,
            Width = 70
        };

        table.AddColumn(new TableColumn(ExtendedConsole.StyleText(tableStyle.Header, "Property")));
        table.AddColumn(new TableColumn(ExtendedConsole.StyleText(tableStyle.Header, "Value")));

        foreach (var (key, value) in rows)
        {
            // Null keys and values become empty strings before masking, so the string calls below
            // never see null.
            var safeKey = LogSanitizer.Redact(key ?? string.Empty);
            var safeValue = LogSanitizer.Redact(value ?? string.Empty);

            var stylizedKey = ExtendedConsole.StyleText(tableStyle.Key, safeKey);
            var stylizedValue = ExtendedConsole.StyleText(tableStyle.Value, safeValue);

            table.AddRow(stylizedKey, stylizedValue);
            // Each row is logged as key, colon, then the value in single quotes, such as "Version:
            // '1.0'".
            ExtendedConsole.WriteAppendLogMasked($"{safeKey}: '{safeValue}'");
        }

        // This blank line separates the table's rows from later log entries.
        ExtendedConsole.WriteAppendLog();
        AnsiConsole.Write(table);
    }

    /// <summary>
    /// Renders the table with auto header and value.
    /// The first item will have a distinct color from the rest.
    /// </summary>
    /// <param name="headers">Table headers (col names)</param>  
    /// <param name="rows">Row contents.</param>  
    public static void RenderTable(IReadOnlyList<string>? headers, IEnumerable<IReadOnlyList<string>>? rows)
    {
        var tableStyle = ExtendedConsole.Config.TableStyle;

        var table = new Table
        {
            Border = TableBorder.Rounded,
            Expand = true
        };

        // -- add headers
        foreach (var header in headers ?? Array.Empty<string>())
        {
            table.AddColumn(new TableColumn(ExtendedConsole.StyleText(tableStyle.Header, header)));
        }

        // A null row list renders only the headers. Individual rows must not be null, though their
        // cells may be.
        var rowList = rows ?? Array.Empty<IReadOnlyList<string>>();

        // -- add rows
        foreach (var row in rowList)
        {
            var safeCells = row
                .Select(cell => LogSanitizer.Redact(cell ?? string.Empty))
                .ToArray();

            // The first cell uses the Key style and the rest use Value, so with the defaults the
            // row ["Name","A","B"] shows white, aqua, aqua.
            var stylizedCells = safeCells
                .Select((cell, index) =>
                {
                    // -- only the first item will have a distinct color.
                    var color = index == 0 ? tableStyle.Key : tableStyle.Value;
                    return ExtendedConsole.StyleText(color, cell);
                })
                .ToArray();

            table.AddRow(stylizedCells);
            // The log line joins the masked cells with " | ", such as "Name | A | B".
            ExtendedConsole.WriteAppendLogMasked(string.Join(" | ", safeCells));
        }

        // This blank line separates the table's rows from later log entries.
        ExtendedConsole.WriteAppendLog();
        AnsiConsole.Write(table);
    }
}
