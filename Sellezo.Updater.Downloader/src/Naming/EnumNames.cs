/*
 * Matches a stored name against the enum's declared member names after trimming and ignoring case,
 * so " mssql " resolves to MSSQL.
 */
namespace Sellezo.Updater.Downloader.Naming;

/// <summary>
/// Resolves persisted enum names to the enum member, case-insensitively.
/// </summary>
public static class EnumNames
{
    /// <summary>
    /// Resolves an enum member from its persisted name. The out member is default when the value is
    /// unrecognized; the result reports whether one was resolved.
    /// </summary>
    /// <typeparam name="TEnum">The enum type.</typeparam>
    /// <param name="value">The persisted enum name.</param>
    /// <param name="member">When this method returns, the enum member; otherwise, default.</param>
    public static bool TryParse<TEnum>(string? value, out TEnum member)
        where TEnum : struct, Enum
    {
        string? candidate = value?.Trim();
        // Only declared names match. Numeric text such as "1" and comma-joined flag names, which
        // Enum.TryParse would accept, are rejected, and a null value matches nothing.
        string? name = Enum.GetNames<TEnum>().FirstOrDefault(
            memberName => string.Equals(memberName, candidate, StringComparison.OrdinalIgnoreCase));
        member = name is not null ? Enum.Parse<TEnum>(name) : default;
        return name is not null;
    }
}
