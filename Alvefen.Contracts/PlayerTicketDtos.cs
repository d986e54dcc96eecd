/*
 * Sealed positional records carrying player ticket data: categories with upload and open-ticket
 * limits, ticket summaries gathered into a list with an unread total, and messages that each hold
 * their attachments.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record PlayerTicketCategoryDto(
    string Id,
    string Label,
    string? Description);

public sealed record PlayerTicketCategoriesDto(
    IReadOnlyList<PlayerTicketCategoryDto> Categories,
    double? MaxUploadMb,
    int? MaxOpenPerPlayer);

/// <summary>
/// Origin defaults to "player" when a caller leaves it out.
/// </summary>
public sealed record PlayerTicketSummaryDto(
    string Id,
    int? Number,
    string? Subject,
    string? Category,
    string? Status,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt,
    bool Unread,
    string Origin = "player");

/// <summary>
/// UnreadCount is supplied by the caller and is not computed from the tickets' Unread flags.
/// </summary>
public sealed record PlayerTicketListDto(
    IReadOnlyList<PlayerTicketSummaryDto> Tickets,
    int UnreadCount);

public sealed record PlayerTicketAttachmentDto(
    string Id,
    string? Name,
    string? Mime);

public sealed record PlayerTicketMessageDto(
    string Id,
    string AuthorType,
    string AuthorDisplayName,
    DateTimeOffset? CreatedAt,
    string? Body,
    IReadOnlyList<PlayerTicketAttachmentDto> Attachments);
