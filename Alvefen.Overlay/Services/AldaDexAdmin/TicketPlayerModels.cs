/*
 * Immutable records hold a ticket's player context: identity, a dino snapshot at creation, a live
 * snapshot with position, warn and ban counts, and earlier tickets. Every field is nullable except
 * the previous-ticket list and its ticket numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record AdminWorldPosition(double X, double Y, double Z)
{
    /// <summary>
    /// Each coordinate is rounded to even, then joined with invariant digits, so (1.5, 2.5, -3.4)
    /// shows as "2, 2, -3".
    /// </summary>
    public string Display => string.Join(", ", new[] { X, Y, Z }.Select(v => Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture)));
}

public sealed record TicketPlayerDino(string? Species, double? Growth, AdminWorldPosition? Position);

public sealed record TicketPlayerLive(string? Name, string? Species, double? Growth, AdminWorldPosition? Position, bool? Online, string? LastSeenAt);

public sealed record TicketPreviousTicket(int Number, string? Subject, string? Status);

public sealed record TicketPlayerContext(
    string? SteamId,
    string? Name,
    string? IngameName,
    string? DiscordId,
    TicketPlayerDino? Created,
    TicketPlayerLive? Live,
    int? ActiveWarns,
    int? TotalBans,
    IReadOnlyList<TicketPreviousTicket> PreviousTickets);
