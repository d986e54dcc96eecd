namespace Alvefen.Contracts;

/// <summary>One offer as it ends up for the player — already merged: shop rules,
/// the species layer and the asker's current total price. A group instance is
/// deliberately not part of it (group sizes vary; the price refreshes the
/// instance preliminarily only).</summary>
public sealed record EffectiveExtrasOffer(
    ExtrasOfferKind Kind,
    string OfferId,
    string Name,
    bool Available,
    string? Reason,
    int Price,
    string? GrowthMode,
    double? Growth,
    bool? Bones,
    int? MaxUses,
    int? WindowHours,
    int? CooldownSeconds,
    int? MaxPerDay,
    // What the merge actually charged, for the AldaDex usage line. BasePrice is
    // AldaDex's own total (what AldaDex itself would charge), AdditionalCharge
    // is what this plugin adds on top (a species/shop fixed override can remove it).
    int BasePrice = 0,
    int AdditionalCharge = 0,
    // Credits CONFIGURED on this offer (not the merged total) — what the admin
    // screens show. Inherit = the AldaDex’s own.
    ExtrasPriceMode PriceMode = ExtrasPriceMode.Inherit,
    int? PriceValue = null);
