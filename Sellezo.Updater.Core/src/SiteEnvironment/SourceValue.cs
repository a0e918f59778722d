/*
 * Holds one value read from the site's environment with its source, or the problem that kept it
 * from being read. A value counts as found exactly when Problem is null, and only the factory
 * methods create one.
 */
namespace Sellezo.Updater.SiteEnvironment;

using System.Text.Json;
using System.Xml;

/// <summary>
/// A value read from the environment of the site, with its source.
/// </summary>
public sealed class SourceValue
{
    /// <summary>
    /// The value, or <c>null</c>, when it could not be read.
    /// </summary>
    public string? Value { get; }

    /// <summary>
    /// Where the value was read from: a file with the key of the value.
    /// </summary>
    public string? Source { get; }

    /// <summary>
    /// Why the value is unknown, or <c>null</c>, when it was read.
    /// </summary>
    public string? Problem { get; }

    /// <summary>
    /// Whether the value was read.
    /// </summary>
    public bool IsFound => Problem == null;

    /// <summary>
    /// True for a value that was not read, because of another one.
    /// </summary>
    public bool IsDependent { get; private init; }

    private SourceValue(string? value, string? source, string? problem)
    {
        Value = value;
        Source = source;
        Problem = problem;
    }

    public static SourceValue Found(string value, string source) => new(value, source, null);

    /// <summary>
    /// The source is kept even without a value, so messages can say where the reader looked.
    /// </summary>
    public static SourceValue Missing(string source, string problem) => new(null, source, problem);

    /// <summary>
    /// Has no source, is marked dependent, and its problem text always starts with 'not read,
    /// because'.
    /// </summary>
    public static SourceValue NotRead(string reason) => new(null, null, "not read, because " + reason) { IsDependent = true };

    /// <summary>
    /// The value of a file which lies there, but is broken: the message
    /// names the problem of the parser, and not the misleading claim of the
    /// file being missing.
    /// </summary>
    public static SourceValue Unreadable(string source, string path, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        string problem = exception switch
        {
            XmlException xml => $"it is not valid XML (line {xml.LineNumber}, position {xml.LinePosition})",
            JsonException { LineNumber: long line } json =>
                $"it is not valid JSON (line {line + 1}, position {json.BytePositionInLine.GetValueOrDefault() + 1})",
            JsonException => "it is not valid JSON",
            _ => exception.Message,
        };

        // The result is an ordinary Missing value; only its message tells a broken file from a
        // missing one.
        return Missing(source, "'" + path + "' could not be read: " + problem);
    }
}
