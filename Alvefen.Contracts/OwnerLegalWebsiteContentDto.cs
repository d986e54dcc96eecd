/*
 * Immutable records for keyed legal page content and its save request.
 */
using System;

namespace Alvefen.Contracts;

public sealed record OwnerLegalWebsiteContentDto(
    string Key,
    string Content,
    DateTimeOffset UpdatedAt
);

public sealed record SaveLegalWebsiteContentRequestDto(
    string Content
);
