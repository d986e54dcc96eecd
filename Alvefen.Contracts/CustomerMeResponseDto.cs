using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>Kompakte Übersicht über einen Server, an dem ein Kunde beteiligt ist.</summary>
public sealed record CustomerTenantSummaryDto(
    System.Guid TenantId,
    string Slug,
    string DisplayName,
    CustomerRole Role,
    bool IsArchived,
    bool SelfServiceEnabled);

/// <summary>
/// Antwort auf <c>GET /api/customer/me</c> — eingeloggter Kunde, Discord, AKTIVER Tenant, Tenant-Liste.
/// </summary>
public sealed record CustomerMeResponseDto(
    System.Guid UserId,
    string? SteamId64,
    string? DiscordName,
    System.Guid? ActiveTenantId,
    IReadOnlyList<CustomerTenantSummaryDto> Tenants)
{
    /// <summary>Discord-Anzeigename — für die Willkommens-Anzeige.</summary>
    public string? DiscordDisplayName { get; init; }

    /// <summary>Discord-Avatar-URL (null = nicht verfügbar).</summary>
    public string? DiscordAvatarUrl { get; init; }

    /// <summary>Numerische Discord-User-ID.</summary>
    public string? DiscordId { get; init; }

    /// <summary>
    /// Init-only with no initializer, so it stays false unless the producer sets it. A client
    /// cannot tell "not set" apart from "not verified".
    /// </summary>
    public bool DiscordVerified { get; init; }

    /// <summary>
    /// Defaults to false in the same way, independently of whether SteamId64 holds a value.
    /// </summary>
    public bool HasSteam { get; init; }
}
