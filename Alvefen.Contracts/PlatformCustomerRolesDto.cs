namespace Alvefen.Contracts;

/// <summary>
/// Reverse-lookup request (PC-C1): the Discord user ids (already HMAC'd by the Pro caller) of
/// a server's Discord members, mapped against the Alvefen<c>customer</c> accounts' verified
/// Discord memberships in that guild. Mirrors <see cref="IdMapResolveRequestDto"/>'s input shape.
/// </summary>
public sealed record PlatformCustomerRolesDto(
    /// <summary>Discord guild (server) snowflake the scan runs in.</summary>
    string GuildId,
    IReadOnlyList<string> DiscordUserIds);
