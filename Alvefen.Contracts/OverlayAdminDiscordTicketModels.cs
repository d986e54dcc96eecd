namespace Alvefen.Contracts;

/// <summary>Compact ticket payload for external clients (Discord bot). Excludes internal admin notes.</summary>
public sealed record OverlayAdminDiscordTicketDto(
    Guid Id,
    int Number,
    string Subject,
    string Description,
    string Status,
    /// <summary>Readable category name resolved from the panel configuration.</summary>
    string CategoryLabel,
    /// <summary>Readable priority name resolved from the panel configuration.</summary>
    string Priority,
    string CreatorName,
    bool AccountLinked,
    string? LinkedSteamId,
    string? LinkedPlayerName,
    string? AssignedName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset LastActivityAt,
    /// <summary>True if there is a staff-visible message from the player (need for moderation attention).</summary>
    bool UnreadForStaff,
    DateTimeOffset? ClosedAt,
    string? CloseReason,
    IReadOnlyList<OverlayAdminDiscordMessageDto> Messages,
    /// <summary>Short message when the Discord ↔ SCUM link could not be confirmed optimally (if applicable).</summary>
    string? DiscordWarning = null,
    string? OpenedByName = null);

/// <summary>
/// Category entry for external clients; Emoji may be null, so consumers must handle categories
/// without one.
/// </summary>
public sealed record OverlayAdminDiscordCategoryDto(
    string Key,
    string Name,
    string? Emoji);

/// <summary>
/// Reduced ticket payload with only identity, number, subject and status; Status stays a plain
/// string, as in the full ticket payload.
/// </summary>
public sealed record OverlayAdminDiscordOpenTicketDto(
    Guid Id,
    int Number,
    string Subject,
    string Status);
