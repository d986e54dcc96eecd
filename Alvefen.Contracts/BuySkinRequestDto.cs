/*
 * Carries the nullable shop skin identifier of a purchase request.
 */
namespace Alvefen.Contracts;

public sealed record BuySkinRequestDto(string? ShopSkinId);
