/*
 * Carries one player ticket's full detail, including unread state and whether reply or close are
 * allowed; Origin defaults to "player".
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record PlayerTicketDetailDto(
    string Id,
    int? Number,
    string? Subject,
    string? Category,
    string? Status,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt,
    bool Unread,
    bool CanReply,
    bool CanClose,
    IReadOnlyList<PlayerTicketMessageDto> Messages,
    string Origin = "player");
