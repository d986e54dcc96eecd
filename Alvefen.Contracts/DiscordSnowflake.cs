using System.Globalization;

namespace Alvefen.Contracts;

/// <summary>
/// Server-side validation of a Discord snowflake id per 046 §3: 17–20
/// decimal digits, no leading '0' (matching Discord's own id format, which
/// is a u64 timestamp + internal-identity-fields layout and never starts
/// with a zero digit). Returns false rather than throwing — the owner
/// invite path surfaces this as a plain {detail} 400, not a 500.
/// </summary>
public static class DiscordSnowflake
{
    public static bool IsValid(string? value)
    {
        // Null is tested first, and the length test runs before value[0], so indexing never sees
        // null or an empty string.
        if (value is null || value.Length < 17 || value.Length > 20 || value[0] == '0')
            return false;
        foreach (var c in value)
        {
            // An explicit ASCII range, not char.IsDigit, which also accepts other Unicode decimal
            // digits.
            if (c is < '0' or > '9')
                return false;
        }
        // A 20-digit string can still exceed ulong.MaxValue — TryParse is the
        // real bound check; the length/leading-zero guards above are just a
        // cheap pre-filter.
        return ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _);
    }
}
