/*
 * Sealed positional records that carry shop product, ordering and publishing data, compared by
 * value rather than by reference.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// BaseAmount and BonusPercent are optional trailing parameters, so callers may leave them out and
/// get null and 0.
/// </summary>
public sealed record SaveShopProductRequestDto(
    Guid ServerId,
    string NameDe,
    string NameEn,
    string DescriptionDe,
    string DescriptionEn,
    string ImageUrl,
    long PriceMinor,
    string CurrencyIso,
    long CreditAmount,
    bool Enabled,
    long? BaseAmount = null,
    int BonusPercent = 0);

public sealed record ReorderShopProductsRequestDto(Guid ServerId, IReadOnlyList<Guid> ProductIds);

/// <summary>
/// MessageId, PublishedAt and LastError may be null, while UpdatedAt must always be set.
/// </summary>
public sealed record ShopPublicationDto(
    Guid Id,
    string GuildId,
    string ChannelId,
    string? MessageId,
    Guid ServerId,
    string ServerName,
    string State,
    DateTimeOffset? PublishedAt,
    DateTimeOffset UpdatedAt,
    string? LastError);

public sealed record PublishShopRequestDto(string GuildId, string ChannelId, Guid ServerId);

/// <summary>
/// Publication is nullable, so an outcome can carry no publication.
/// </summary>
public sealed record ShopPublishOutcomeDto(bool Ok, string Code, string? Message, ShopPublicationDto? Publication);
