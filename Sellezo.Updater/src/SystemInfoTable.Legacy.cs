using Spectre.Console;

namespace Sellezo.Updater;

/// <summary>
/// Prints system information like product version.
/// </summary>
public static class SystemInfoTable
{
	/// <summary>
	/// Render a table for the provided property-value pairs.
	/// </summary>
	/// <param name="rows">Rows where Item1 is the property and Item2 is the value.</param>
	public static void Render(IEnumerable<(string Property, string Value)> rows)
	{
		rows ??= Enumerable.Empty<(string, string)>();

		var style = ExtendedConsole.Config.TableStyle;
		var table = new Table
		{
			Border = TableBorder.Rounded,
			Expand = true,
			Width = 70
		};

		table.AddColumn(new TableColumn(ExtendedConsole.StyleText(style.Header, "Property")));
		table.AddColumn(new TableColumn(ExtendedConsole.StyleText(style.Header, "Value")));

		foreach (var (property, value) in rows)
		{
			string safeProperty = property ?? string.Empty;
			string safeValue = value ?? string.Empty;
			string styledKey = ExtendedConsole.StyleText(style.Key, safeProperty);
			string styledValue = ExtendedConsole.StyleText(style.Value, safeValue);
			var _ = table.AddRow(styledKey, styledValue);
			ExtendedConsole.WriteAppendLog($"{safeProperty}: '{safeValue}'");
		}

		ExtendedConsole.WriteAppendLog();
		AnsiConsole.Write(table);
	}
}
