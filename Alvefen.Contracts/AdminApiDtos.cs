/*
 * Immutable record shapes for the admin API: roles with their permissions, a catalog of roles and
 * permissions, and request bodies for creating, updating, inviting administrators and resetting
 * their passwords.
 */
namespace Alvefen.Contracts;

public sealed record AdminRoleDto(
    Guid Id,
    string Name,
    string Description,
    bool IsSystem,
    string[] Permissions);

public sealed record AdminRoleCatalogDto(
    AdminRoleDto[] Roles,
    AdminPermissionDto[] Permissions);

public sealed record AdminPermissionDto(
    string Key,
    string DisplayName,
    string Description,
    string Category);

public sealed record CreateAdminRequestDto(
    string Username,
    string DisplayName,
    string Email,
    string Password,
    bool MustChangePassword,
    bool IsActive,
    Guid[] RoleIds);

public sealed record UpdateAdminRequestDto(
    string DisplayName,
    string Email,
    bool IsActive,
    Guid[] RoleIds);

/// <summary>
/// MustChangePassword is true unless the caller passes false.
/// </summary>
public sealed record ResetAdminPasswordRequestDto(
    string Password,
    bool MustChangePassword = true);

/// <summary>
/// ExpiresInDays falls back to 7 when it is omitted.
/// </summary>
public sealed record CreateAdminInviteRequestDto(
    string DiscordUserId,
    string DisplayName,
    Guid[] RoleIds,
    int ExpiresInDays = 7);
