/*
 * Immutable records carry owner dashboard data with no logic: aggregate counts plus per-server
 * health rows, tenant summaries, overlay presence and the tenant-creation payload.
 */
namespace Alvefen.Contracts;

public sealed record OverlayPresenceDto(
    string State,
    DateTimeOffset LastSeenAt,
    string Version,
    int Instances,
    bool VoiceConnected);

/// <summary>
/// The trailing parameters default to null, so callers can omit credential validity, server id and
/// tenant slug.
/// </summary>
public sealed record OwnerHealthRowDto(
    string ServerName,
    string Status,
    DateTimeOffset? LastSuccessfulConnection,
    string LastErrorMessage,
    bool? CredentialsValid = null,
    Guid? ServerId = null,
    string? TenantSlug = null);

public sealed record OwnerDashboardDto(
    int TenantCount,
    int ServerCount,
    int ActiveServerCount,
    int ConfiguredProviderCount,
    IReadOnlyList<OwnerHealthRowDto> Health,
    LicenseDashboardMetricsDto LicenseMetrics);

/// <summary>
/// Tenants are unarchived by default, with no archive time.
/// </summary>
public sealed record OwnerTenantDto(
    Guid Id,
    string Slug,
    string DisplayName,
    bool Active,
    int ServerCount,
    bool IsArchived = false,
    DateTimeOffset? ArchivedAt = null);

public sealed record CreateTenantRequestDto(string Slug, string DisplayName);
