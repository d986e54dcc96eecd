namespace Alvefen.Contracts;

/// <summary>
/// Discord translation preference subsets. The stored value is a
/// comma-separated subset of {de,en,pl} and defaults to {de,en}.
/// </summary>
public static class DiscordLanguages
{
    public const string De = "de";
    public const string En = "en";
    public const string Pl = "pl";

    public const string FlagPl = "🇵🇱";

    public static readonly IReadOnlyList<string> Default = new[] { De, En };
    public static readonly IReadOnlyList<string> WithPolish = new[] { De, En, Pl };
    public static readonly IReadOnlyList<IReadOnlyList<string>> Allowed = new[] { Default, WithPolish };

    public static bool HasPolish(IReadOnlyList<string>? languages)
        => languages is not null && languages.Contains(Pl);

    /// <summary>
    /// Accepts exactly {de,en} or {de,en,pl}; anything else is invalid.
    /// </summary>
    public static bool TryNormalize(
        IEnumerable<string> codes,
        out IReadOnlyList<string> languages)
    {
        // Set before any return so that a failed call still hands back {de,en}.
        languages = Default;
        if (codes is null)
        {
            return false;
        }

        // Null entries become empty and match nothing. " PL " normalizes to "pl".
        var normalized = codes.Select(c => c?.Trim().ToLowerInvariant() ?? "").ToList();
        // Rejects empty input and duplicates such as "de,de".
        if (normalized.Count == 0 || normalized.Distinct().Count() != normalized.Count)
        {
            return false;
        }

        foreach (var allowed in Allowed)
        {
            // Equal counts plus containment amount to set equality, so order is ignored. "en,de"
            // yields the shared Default list in de,en order.
            if (normalized.Count == allowed.Count
                && allowed.All(normalized.Contains))
            {
                languages = allowed;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parses the comma-separated stored value. Missing or invalid stored values
    /// are never treated as Polish-enabled.
    /// </summary>
    public static IReadOnlyList<string> Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return Default;
        }

        return TryNormalize(stored.Split(','), out var languages)
            ? languages
            : Default;
    }

    /// <summary>
    /// Only a Polish-enabled set is stored. Null stands for the default.
    /// </summary>
    public static string? Serialize(IReadOnlyList<string>? languages)
    {
        if (languages is null
            || !TryNormalize(languages, out var normalized)
            || !HasPolish(normalized))
        {
            return null;
        }

        return string.Join(",", normalized);
    }

    /// <summary>
    /// Null unless Polish is enabled.
    /// </summary>
    public static IReadOnlyList<string>? ForDto(string? stored)
    {
        var languages = Parse(stored);
        return languages is not null && HasPolish(languages)
            ? languages
            : null;
    }
}
