/*
 * Describes an owned skin with all-nullable fields; ShopSkinId defaults to null when omitted.
 */
namespace Alvefen.Contracts;

public sealed record OwnedSkinDto(
    string? PresetId,
    string? Species,
    string? Name,
    bool? Applied,
    string? Gender,
    string? PreviewUrl,
    IReadOnlyDictionary<string, string>? Colors,
    string? ShopSkinId = null);
