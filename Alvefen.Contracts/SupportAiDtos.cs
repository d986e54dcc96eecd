/*
 * Two immutable record shapes for support articles: a full read shape and a smaller save shape
 * with only the editable fields; both default their classification fields the same way.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Working fields sit beside nullable Approved* and Catalog* copies. Trailing parameters have
/// defaults, so positional callers may omit them but must keep this order.
/// </summary>
public sealed record SupportAiArticleDto(
    Guid Id,
    string Key,
    string Title,
    string Tags,
    string Content,
    string? ApprovedTitle,
    string? ApprovedTags,
    string? ApprovedContent,
    DateTimeOffset? ApprovedAt,
    string? ApprovedBy,
    DateTimeOffset UpdatedAt,
    string UpdatedBy,
    bool Archived,
    string Status,
    string Area = "general",
    string Kind = "faq",
    string Lifecycle = "stable",
    string? ApprovedLifecycle = null,
    string Audience = "both",
    string? ProductVersion = null,
    string? Sources = null,
    DateTimeOffset? VerifiedAt = null,
    string Origin = "manual",
    string? ReviewReason = null,
    string? CatalogTitle = null,
    string? CatalogContent = null,
    string? CatalogLifecycle = null
);

/// <summary>
/// Carries no Id, approval, audit or status data, so a save cannot set those.
/// </summary>
public sealed record SaveSupportAiArticleDto(
    string Key,
    string Title,
    string Tags,
    string Content,
    string Area = "general",
    string Kind = "faq",
    string Lifecycle = "stable",
    string Audience = "both",
    string? ProductVersion = null,
    string? Sources = null
);
