/*
 * Immutable records with value equality shape admin overlay data: a wrapper for a conversation
 * list, a Discord message with delivery status and attachments, and attachment metadata.
 */
#pragma warning disable IDE0130
namespace Alvefen.Contracts;
#pragma warning restore IDE0130

public sealed record OverlayAdminConversationListDto(IReadOnlyList<OverlayAdminConversationDto> Conversations);

public sealed record OverlayAdminDiscordMessageDto(
    Guid Id,
    string AuthorType,
    string DisplayName,
    string Body,
    DateTimeOffset CreatedAt,
    DateTimeOffset? EditedAt,
    string Delivery,
    string? DeliveryError,
    IReadOnlyList<OverlayAdminDiscordAttachmentDto> Attachments);

/// <summary>
/// ContentType and Size are nullable, so an attachment may lack either value.
/// </summary>
public sealed record OverlayAdminDiscordAttachmentDto(
    string FileName,
    string Url,
    string? ContentType,
    long? Size);
