/*
 * Sealed positional records for owner-level audit data, provider telemetry and feature
 * entitlements; as records they compare by value and have init-only properties.
 */
namespace Alvefen.Contracts;

public sealed record OwnerAuditEntryDto(
    Guid Id,
    Guid? TenantId,
    Guid? ServerId,
    Guid? UserId,
    string Action,
    DateTimeOffset Timestamp,
    string MetadataJson);

/// <summary>
/// Unlike the entry record, a row has a tenant name, a textual actor and an optional IP instead of
/// a user id.
/// </summary>
public sealed record OwnerAuditRowDto(
    Guid Id,
    DateTimeOffset Timestamp,
    string Action,
    Guid? TenantId,
    string? TenantName,
    Guid? ServerId,
    string Actor,
    string? Ip,
    string MetadataJson);

/// <summary>
/// NextBefore is nullable, so a page may carry no follow-on timestamp.
/// </summary>
public sealed record OwnerAuditPageDto(
    IReadOnlyList<OwnerAuditRowDto> Entries,
    DateTimeOffset? NextBefore);

public sealed record OwnerProviderTelemetryDto(
    int UpstreamRequestsLastMinute,
    long CacheHits,
    long CacheMisses,
    IReadOnlyDictionary<string, long> ErrorCounts);

public sealed record OwnerFeatureEntitlementDto(
    string FeatureKey,
    Guid? ServerId,
    bool Enabled,
    DateTimeOffset UpdatedAt);

public sealed record SetFeatureEntitlementRequestDto(bool Enabled);
