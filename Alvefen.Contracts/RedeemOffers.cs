/*
 * Records carrying mirrored growth-shop offers, grouped under an enabled flag, and carcass offers;
 * they hold data only, with no checks or behavior.
 */
namespace Alvefen.Contracts;

public sealed record GrowthOfferMirrorDto(
    string Id,
    string Label,
    string Mode,
    double Growth,
    int Price,
    int Limit,
    int WindowHours);

public sealed record GrowthShopMirrorDto(
    bool Enabled,
    IReadOnlyList<GrowthOfferMirrorDto> Offers);

public sealed record CarcassOfferMirrorDto(
    string Id,
    string Label,
    string Species,
    bool Bones,
    int Price,
    double Growth);
