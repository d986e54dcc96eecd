using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Alvefen.Contracts;

/// <summary>
/// Whether a text is an emoji Discord accepts on a button: one Unicode emoji (a single grapheme,
/// e.g. 🦖, ⬇️, a flag or a keycap) or a custom emoji <c>&lt;:name:id&gt;</c> / <c>&lt;a:name:id&gt;</c>.
/// </summary>
public static class DiscordEmoji
{
    private static readonly Regex Custom = new(@"^<a?:[A-Za-z0-9_]{2,32}:([0-9]+)>$", RegexOptions.CultureInvariant);

    public static bool IsValid(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        var custom = Custom.Match(value);
        if (custom.Success)
            return DiscordSnowflake.IsValid(custom.Groups[1].Value);

        if (value.Length > DiscordContentCatalog.MaxEmoji || StringInfo.GetNextTextElementLength(value) != value.Length)
            return false;

        // U+FE0F asks for the emoji presentation, U+20E3 makes a keycap; otherwise the grapheme must
        // start with a pictographic symbol from the emoji blocks.
        if (value.Contains('\uFE0F') || value.Contains('\u20E3'))
            return true;
        var first = Rune.GetRuneAt(value, 0);
        return Rune.GetUnicodeCategory(first) == UnicodeCategory.OtherSymbol
               && (first.Value >= 0x1F000 || first.Value is >= 0x2300 and <= 0x2BFF);
    }
}
