/*
 * Declares immutable records for admin login requests and results, owner bootstrap requests, and
 * the admin identity that a login result can carry.
 */
namespace Alvefen.Contracts;

/// <summary>
/// RememberMe defaults to false when a caller omits it.
/// </summary>
public sealed record AdminLoginRequestDto(
    string Login,
    string Password,
    bool RememberMe = false);

/// <summary>
/// SessionToken, Identity and ErrorCode are nullable, so a result can carry any of them or none.
/// </summary>
public sealed record AdminLoginResultDto(
    bool Success,
    string? SessionToken,
    AdminIdentityDto? Identity,
    string? ErrorCode);

public sealed record BootstrapOwnerRequestDto(
    string Password);

/// <summary>
/// DiscordUserId is optional and defaults to null.
/// </summary>
public sealed record AdminIdentityDto(
    Guid Id,
    string Username,
    string DisplayName,
    string? Email,
    bool IsPlatformOwner,
    bool MustChangePassword,
    string[] Roles,
    string[] Permissions,
    string? DiscordUserId = null);
