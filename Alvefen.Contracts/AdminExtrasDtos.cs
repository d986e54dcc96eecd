using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>One row of the admin extras view.</summary>
public sealed record AdminExtrasOfferDto(
    ExtrasOfferKind Kind,
    string OfferId,
    string Name,
    string TypeText,
    int Price,
    string DefaultLimitText,
    bool AldaDexEnabled,
    bool BaseMissing,
    ExtrasOfferSettingDto Setting,
    IReadOnlyList<ExtrasSpeciesRuleDto> SpeciesRules,
    int? BaseMaxUses,
    int? BaseWindowHours,
    int? BaseCooldownSeconds,
    string? TierOfOfferId = null,
    bool TierRemoved = false,
    IReadOnlyList<string>? TierSpecies = null);
