/*
 * Models one resolved environment value: where it came from, any problem and its remedy, and which
 * operations need it, as a combinable flag set.
 */
namespace Sellezo.Updater.SiteEnvironment
{
    /// <summary>
    /// Bit flags, so one value can be needed by several operations; for example, Update | Database
    /// is 5.
    /// </summary>
    [Flags]
    public enum EnvironmentUsage
    {
        None = 0,
        Update = 1 << 0,
        Download = 1 << 1,
        Database = 1 << 2
    }

    public enum ValueOrigin
    {
        Config,
        Site,
        Default
    }

    /// <summary>One resolved environment value with its origin, problem and remedy text.</summary>
    public sealed record EnvironmentValue
    {
        public string? Key { get; init; }
        public string? Value { get; init; }
        public ValueOrigin Origin { get; init; }
        public string? Source { get; init; }
        public string? Problem { get; init; }
        public string? Remedy { get; init; }
        public EnvironmentUsage RequiredFor { get; init; }

        /// <summary>
        /// Only a null Problem counts, so a null Value with no Problem is still resolved.
        /// </summary>
        public bool IsResolved => Problem == null;
    }
}
