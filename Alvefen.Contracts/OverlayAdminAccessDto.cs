/*
 * Describes one server's overlay admin access; only the first four values are required, and each
 * optional one defaults to null or false when omitted.
 */
namespace Alvefen.Contracts;

public sealed record OverlayAdminAccessDto(
    Guid TenantId,
    Guid ServerId,
    string ServerName,
    string Role,
    string? AldaDexServerId = null,
    bool IsServerOwner = false,
    IReadOnlyList<string>? StaffPermissions = null,
    string? StaffSource = null,
    DateTimeOffset? StaffMirrorSyncedAt = null,
    string? RoleId = null,
    string? RoleName = null,
    bool PolicyConfigured = false,
    IReadOnlyList<string>? PolicyKeys = null,
    bool PlatformOwnerMode = false);
