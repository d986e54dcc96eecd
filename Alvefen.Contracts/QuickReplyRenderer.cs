using System.Text.RegularExpressions;

namespace Alvefen.Contracts;

/// <summary>
/// The values a quick-reply template can be filled with. Values with no source are
/// simply left out of the rendered text.
/// </summary>
public sealed record QuickReplyContext(
    string? DisplayName,
    string? Username,
    string? TicketNumber,
    string? ServerName,
    string? AlvefenVersion,
    string? AdminName);

/// <summary>
/// Token rendering for support quick-reply texts. Placeholdered templates are filled from a
/// <see cref="QuickReplyContext"/>; placeholder-free texts are plain snippets. The renderer
/// is pure (no I/O).
/// </summary>
public static class QuickReplyRenderer
{
    /// <summary>The supported placeholder tokens.</summary>
    public static readonly IReadOnlyList<string> SupportedPlaceholders =
    [
        "{displayName}",
        "{username}",
        "{ticketNumber}",
        "{serverName}",
        "{alvefenVersion}",
        "{adminName}",
    ];

    /// <summary>
    /// Only letters between braces make a token, so {ticket_no} or {a1} are neither matched nor
    /// removed.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"\{([a-zA-Z]+)\}", RegexOptions.Compiled);

    /// <summary>True when <paramref name="template"/> contains any supported placeholder
    /// (case-insensitive) — distinguishes placeholdered templates from plain snippets.</summary>
    public static bool HasPlaceholders(string? template) =>
        !string.IsNullOrWhiteSpace(template) &&
        SupportedPlaceholders.Any(p => template.Contains(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>Resolves <paramref name="template"/> against <paramref name="context"/>:
    /// <para><c>{displayName}</c> — the display name, falling back to the username.</para>
    /// <para><c>{username}</c> · <c>{ticketNumber}</c> · <c>{serverName}</c> ·
    /// <c>{alvefenVersion}</c> · <c>{adminName}</c> — straight context values.</para>
    /// <para>Placeholders without a value and any other <c>{token}</c> are removed; whitespace
    /// runs are collapsed and spaces before punctuation dropped.</para></summary>
    public static string Render(string? template, QuickReplyContext? context)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        // A null context leaves every placeholder without a value, so all of them are removed.
        context ??= new QuickReplyContext(null, null, null, null, null, null);

        var text = template;
        // Tokens are substituted one at a time and case-insensitively. A value that itself
        // contains a later token such as {username} gets that token filled too. Any letter-only
        // {word} left inside a value is stripped by the pass below.
        text = Replace(text, "{displayName}", ResolveDisplayName(context));
        text = Replace(text, "{username}", Clean(context.Username));
        text = Replace(text, "{ticketNumber}", Clean(context.TicketNumber));
        text = Replace(text, "{serverName}", Clean(context.ServerName));
        text = Replace(text, "{alvefenVersion}", Clean(context.AlvefenVersion));
        text = Replace(text, "{adminName}", Clean(context.AdminName));

        // Any token still in the text is not supported — drop it.
        text = TokenPattern.Replace(text, string.Empty);
        // Clean-up runs last so the gaps left by removed placeholders close up. "Hi {displayName},
        // ticket {ticketNumber}." with no values becomes "Hi, ticket."
        return CleanUp(text);
    }

    /// <summary>Removes any <c>{token}</c> from a placeholder-free snippet and tidies the
    /// whitespace.</summary>
    public static string StripPlaceholders(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return CleanUp(TokenPattern.Replace(text, string.Empty));
    }

    private static string ResolveDisplayName(QuickReplyContext context)
    {
        // A blank display name falls back to the username. If both are blank the result is an
        // empty string.
        var display = FirstNonEmpty(context.DisplayName, context.Username);
        return string.IsNullOrWhiteSpace(display) ? string.Empty : display.Trim();
    }

    private static string Replace(string source, string token, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            return source.Replace(token, value.Trim(), StringComparison.OrdinalIgnoreCase);
        return source.Replace(token, string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    private static string Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Collapsing comes first so step 2 only sees single spaces. Newlines are collapsed too, so a
    /// multi-line template comes out as one line.
    /// </summary>
    private static string CleanUp(string text)
    {
        // 1. Collapse any whitespace run (incl. newlines) into a single space.
        text = Regex.Replace(text, @"\s+", " ");
        // 2. Remove any space before punctuation (`a ,` → `a,`).
        text = Regex.Replace(text, @"\s+([,.!?;:])", "$1");
        return text.Trim();
    }
}
