/*
 * Plain data records for customer embeds: one describes a stored embed with its channel, role and
 * publish state plus audit stamps, one carries the fields a save needs, and one pairs a save
 * outcome and its errors with the resulting embed.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record CustomerEmbedDto(
    Guid Id,
    string GuildId,
    Guid? ServerId,
    string Name,
    string Template,
    bool Enabled,
    CustomerEmbedContent Content,
    string? ChannelId,
    string? ChannelName,
    bool ChannelMissing,
    string? MentionRoleId,
    string? MentionRoleName,
    bool RoleMissing,
    string? PublishedChannelId,
    string? PublishedChannelName,
    string? PublishedMessageId,
    DateTimeOffset? PublishedAt,
    string LastPublishOutcome,
    bool Changed,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    DateTimeOffset UpdatedAt,
    string UpdatedBy);

/// <summary>
/// ServerId is last because optional parameters must follow required ones, so callers may omit it
/// and get null.
/// </summary>
public sealed record SaveCustomerEmbedRequestDto(
    string GuildId,
    string Name,
    string Template,
    bool Enabled,
    CustomerEmbedContent Content,
    string? ChannelId,
    string? MentionRoleId,
    Guid? ServerId = null);

/// <summary>
/// Embed is declared non-nullable, so a result is expected to carry an embed even when Ok is false
/// and Errors lists problems.
/// </summary>
public sealed record CustomerEmbedSaveResultDto(
    bool Ok,
    IReadOnlyList<string> Errors,
    CustomerEmbedDto Embed);
