/*
 * Immutable records describe Discord publications and tickets: the create request carries only the
 * content fields, while the detail record adds the identifier, status, timestamps and creator.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record OwnerDiscordPublicationDetailDto(
    Guid Id,
    string Type,
    string Title,
    string Version,
    string Summary,
    IReadOnlyList<OwnerDiscordPublicationFieldDto> Points,
    string ChannelKey,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PublishedAt,
    DateTimeOffset UpdatedAt,
    string CreatedBy);

public sealed record CreateDiscordPublicationRequestDto(
    string Type,
    string Title,
    string Version,
    string Summary,
    IReadOnlyList<OwnerDiscordPublicationFieldDto> Points,
    string ChannelKey);

/// <summary>
/// Both Error and Publication are nullable, so callers must null-check each one before using it.
/// </summary>
public sealed record PublishDiscordPublicationResultDto(
    bool Success,
    string? Error,
    OwnerDiscordPublicationDetailDto? Publication);

/// <summary>
/// User defaults to null, so a summary can be built without attaching user details.
/// </summary>
public sealed record OwnerDiscordTicketSummaryDto(
    int Id,
    string UserId,
    string Type,
    string Priority,
    string Status,
    DateTimeOffset CreatedAt,
    string ClaimedByUserId,
    string Subject,
    OwnerDiscordUserDto? User = null);
