using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Support;

/// <summary>
/// Pure formatting &amp; validation rules for the in-game support window.
/// Deliberately free of WPF types: the colon-free ticket number, relative
/// times, status mapping, submit validation and error texts can be unit-tested
/// without a Window. The WPF layer only supplies DTOs and renders the strings
/// these return.
/// </summary>
public static class SupportPresentation
{
    /// <summary>How the status chip should read. The element maps this to a brush
    /// in the DataTemplate so the accent/warning/success/muted semantics come from
    /// the overlay theme, not hardcoded colors.</summary>
    public enum Tone { Accent, Warning, Success, Muted }

    /// <summary>Stable status → display key.</summary>
    public static string StatusKey(string status) => status switch
    {
        "new" => "TicketStatus_New",
        "waiting_staff" => "TicketStatus_WaitingStaff",
        "waiting_player" => "TicketStatus_WaitingPlayer",
        "assigned" or "escalated" => "TicketStatus_InProgress",
        "resolved" => "TicketStatus_Resolved",
        "closed" => "TicketStatus_Closed",
        _ => "TicketStatus_Open",
    };

    /// <summary>
    /// Anything not listed, including new, waiting_staff, assigned, escalated and unknown statuses,
    /// reads as Accent.
    /// </summary>
    public static Tone StatusTone(string status) => status switch
    {
        "waiting_player" => Tone.Warning,
        "resolved" => Tone.Success,
        "closed" => Tone.Muted,
        _ => Tone.Accent,
    };

    /// <summary>The colon-free public number: #0007. Null → "#—".</summary>
    public static string Number(int? number) =>
        number is int n ? "#" + n.ToString("0000") : "#—";

    /// <summary>
    /// Staff-started sessions show a "T-0007" team reference: the same ticket
    /// number behind a team prefix. Other origins keep the plain #0007.
    /// </summary>
    public static string Number(int? number, string origin)
    {
        // Any origin other than exactly "staff", including null, keeps the plain #0007 form.
        if (!IsStaffStarted(origin))
            return Number(number);
        // Four digits is only a minimum width: 7 gives T-0007, but 12345 gives T-12345.
        return number is int n ? "T-" + n.ToString("0000") : "T-—";
    }

    /// <summary>
    /// Prefers the session id's prefix over origin for the ticket reference:
    /// "team-" ids read as T-0007, "discord-" ids as D-0007; anything else falls
    /// back to the origin-based number.
    /// </summary>
    public static string Number(int? number, string origin, string? id)
    {
        // The id prefix overrides origin, so a "team-" id reads T-0007 even when origin is not
        // "staff". Matching is ordinal and case-sensitive, so "Team-" falls through, as does a
        // null id.
        if (id?.StartsWith("team-", StringComparison.Ordinal) == true)
            return number is int nt ? "T-" + nt.ToString("0000") : "T-—";
        if (id?.StartsWith("discord-", StringComparison.Ordinal) == true)
            return number is int nd ? "D-" + nd.ToString("0000") : "D-—";
        return Number(number, origin);
    }

    /// <summary>True for staff-started sessions.</summary>
    public static bool IsStaffStarted(string? origin) => origin == "staff";

    /// <summary>Who a message is attributed to: "You" for player messages,
    /// "System" for system messages, otherwise the staff display name (else a
    /// generic label).</summary>
    public static string AuthorLabel(PlayerTicketMessageDto message) => message.AuthorType switch
    {
        "player" => Loc.T("Support_You"),
        "system" => Loc.T("Support_System"),
        _ => string.IsNullOrWhiteSpace(message.AuthorDisplayName)
            ? Loc.T("Support_ServerTeam")
            : message.AuthorDisplayName!,
    };

    /// <summary>A short, self-explanatory age like "2h ago" / "3d ago", falling
    /// back to a date for anything a week old or older. Null → "".</summary>
    public static string Relative(DateTimeOffset? at, DateTimeOffset now)
    {
        // A null time yields an empty string rather than a localized label.
        if (at is not DateTimeOffset t) return "";
        var age = now - t;
        // A future timestamp gives a negative age, which also reads as just now.
        if (age < TimeSpan.FromMinutes(1)) return Loc.T("Time_JustNow");
        // Counts are truncated, not rounded. 59s reads as just now, 119 minutes as 1h, and 6d23h
        // as 6 days.
        if (age < TimeSpan.FromHours(1)) return Loc.F("Time_MinutesAgo", (int)age.TotalMinutes);
        if (age < TimeSpan.FromDays(1)) return Loc.F("Time_HoursAgo", (int)age.TotalHours);
        // Days go through the plural form, while minutes and hours use plain formatting. An age of
        // exactly 7 days falls to the date.
        if (age < TimeSpan.FromDays(7)) return Loc.Plural("Time_DaysAgo", (int)age.TotalDays);
        return t.ToLocalTime().ToString("d", Loc.Culture);
    }

    /// <summary>Local date-time for a tooltip / the received line. Null → "".</summary>
    public static string Timestamp(DateTimeOffset? at) =>
        at is DateTimeOffset t ? t.ToLocalTime().ToString("g", Loc.Culture) : "";

    /// <summary>Open (non-terminal) ticket count shown against the per-player cap.</summary>
    public static int OpenCount(IEnumerable<PlayerTicketSummaryDto> tickets) =>
        tickets.Count(t => t.Status != "closed" && t.Status != "resolved");

    /// <summary>True when the per-player open cap is configured and reached.</summary>
    public static bool OpenLimitReached(IEnumerable<PlayerTicketSummaryDto> tickets, int? maxOpenPerPlayer) =>
        maxOpenPerPlayer is > 0 && OpenCount(tickets) >= maxOpenPerPlayer;

    /// <summary>Category plus bounded subject/body, so an incomplete form is
    /// never submitted.</summary>
    public static bool CanSubmitCreate(string? categoryId, string? subject, string? body)
    {
        // Limits apply after trimming. A whitespace-only subject fails, and 125 characters made of
        // 120 text plus padding passes.
        var s = subject?.Trim() ?? "";
        var b = body?.Trim() ?? "";
        return !string.IsNullOrWhiteSpace(categoryId)
            && s.Length is > 0 and <= 120
            && b.Length is > 0 and <= 4000;
    }

    /// <summary>A reply needs a bounded, non-blank body.</summary>
    public static bool CanSubmitReply(string? body)
    {
        // Uses the same 4000-character trimmed limit as a new ticket's body, and a null body
        // counts as length 0.
        var b = body?.Trim().Length ?? 0;
        return b > 0 && b <= 4000;
    }

    /// <summary>Maps an API error code to a localized message; unknown codes
    /// (or no error) use the caller's fallback key. A rejection with a message
    /// appends that message to the fallback text.</summary>
    public static string ErrorText(ApiError? error, string fallbackKey) => error?.Code switch
    {
        "overlay_not_connected" or "overlay_token_invalid" => Loc.T("Support_NotConnected"),
        "support_disabled" => Loc.T("Support_Disabled"),
        "support_duplicate" => Loc.T("Support_Duplicate"),
        "support_busy" => Loc.T("Support_Busy"),
        "support_invalid_category" => Loc.T("Support_InvalidCategory"),
        "support_ticket_not_found" => Loc.T("Support_NotFound"),
        "provider_rate_limited" or "support_rate_limited" => Loc.T("Support_RateLimited"),
        "support_rejected" when !string.IsNullOrWhiteSpace(error!.Message)
            => Loc.T(fallbackKey) + " " + error.Message,
        _ => Loc.T(fallbackKey),
    };
}
