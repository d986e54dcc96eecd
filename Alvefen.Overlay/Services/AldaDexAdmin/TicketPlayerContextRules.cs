namespace Alvefen.Overlay.Services.AldaDexAdmin;

using Alvefen.Overlay.Models;

// Section-access gate for summary.show-player-context: the active server's
// permissions + owner flag, no network call. Ordering, dedupe and the open
// ticket's number exclusion are pure so the panel can test them offline.
public static class TicketPlayerContextRules
{
    /// <summary>
    /// No access record means no punishments. Owner status overrides the permission list.
    /// </summary>
    public static bool CanSeePunishments(AldaDexServerAccess? access) =>
        access is not null
        && (access.IsOwner || access.Permissions.Contains("tickets_punishments"));

    // Newest-first, one row per ticket number, the open ticket excluded.
    public static IReadOnlyList<TicketPreviousTicket> Previous(
        IReadOnlyList<TicketPreviousTicket> tickets, int currentNumber) =>
        (tickets ?? Array.Empty<TicketPreviousTicket>())
        .Where(t => t.Number != currentNumber)
        .GroupBy(t => t.Number)
        .Select(g => g.First())
        .OrderByDescending(t => t.Number)
        .ToList();
}
