/*
 * Formats an overlay's presence for admin views and filters by it. IsActive drives every branch:
 * an active overlay shows its version and instance count, and an inactive one shows how long ago
 * it was seen.
 */
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public static class AdminOverlayPresenceText
{
    /// <summary>
    /// Compares the state case-sensitively; null gives false.
    /// </summary>
    public static bool IsActive(OverlayPresenceDto? o) => o?.State == "active";

    public static string? ListLine(OverlayPresenceDto? o, DateTimeOffset now)
    {
        if (o is null) return null;

        var parts = new List<string>();
        if (IsActive(o))
        {
            parts.Add("● " + Loc.T("AdminOverlay_Active"));
            if (o.Version is { } v) parts.Add("v" + v);
            if (o.Instances > 1) parts.Add(Loc.F("AdminOverlay_Instances", o.Instances));
        }
        else
        {
            // Rounds up to whole minutes with a floor of 1: 90 seconds gives 2, and a LastSeenAt
            // in the future gives 1.
            var minutes = Math.Max(1, (int)Math.Ceiling((now - o.LastSeenAt).TotalMinutes));
            parts.Add(Loc.F("AdminOverlay_RecentMinutes", minutes));
            if (o.Version is { } v) parts.Add("v" + v);
        }

        return string.Join(" · ", parts);
    }

    public static IReadOnlyList<string> DetailLines(OverlayPresenceDto? o, DateTimeOffset now)
    {
        if (o is null)
            return [Loc.T("AdminOverlay_None")];

        var lines = new List<string>
        {
            Loc.T("AdminOverlay_Label") + ": " + ListLine(o, now)!.TrimStart('●', ' ')
        };
        if (o.VoiceConnected)
            lines.Add(Loc.T("AdminOverlay_VoiceConnected"));
        return lines;
    }

    /// <summary>
    /// Filters other than "active" and "without" match every overlay.
    /// </summary>
    public static bool MatchesFilter(OverlayPresenceDto? o, string filter)
        => filter switch
        {
            "active" => IsActive(o),
            "without" => !IsActive(o),
            _ => true,
        };
}
