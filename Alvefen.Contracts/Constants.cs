/*
 * Declares immutable positional records that carry data for admin role saves, own-password changes
 * and overlay admin conversations. Being records, they compare by value and expose init-only
 * properties.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts
{
    public sealed record SaveAdminRoleRequestDto(string Name, string Description, string[] Permissions);
    public sealed record ChangeOwnPasswordRequestDto(string CurrentPassword, string NewPassword);
    /// <summary>
    /// All six fields are required strings for creating a conversation.
    /// </summary>
    public sealed record OverlayAdminConversationCreateRequest(string PlayerSteamId, string PlayerName, string CategoryKey, string CategoryLabel, string Subject, string Body);
    public sealed record OverlayAdminConversationReplyRequest(string Body);
    public sealed record OverlayAdminConversationMessageDto(string AuthorType, DateTimeOffset CreatedAt, string Body);

    /// <summary>
    /// The last three parameters are optional: omitting them leaves ClosedAt and ClosedBy null and
    /// sets Origin to "staff".
    /// </summary>
    public sealed record OverlayAdminConversationDto(
        Guid Id,
        int Number,
        string PlayerSteamId,
        string PlayerName,
        string CategoryLabel,
        string Subject,
        string Status,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt,
        bool UnreadForStaff,
        IReadOnlyList<OverlayAdminConversationMessageDto> Messages,
        DateTimeOffset? ClosedAt = null,
        string? ClosedBy = null,
        string Origin = "staff");
}
