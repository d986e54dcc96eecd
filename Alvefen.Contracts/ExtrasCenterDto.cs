using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// The explicit default-availability choice. "Missing mirror" is not a value in this
/// enum: an unavailable mirror keeps the current persisted availability, it does not
/// override it with an implicit default.
/// </summary>
public sealed record SaveExtrasOfferSettingRequestDto(
    bool Active,
    SpeciesAvailability DefaultAvailability,
    string? Description);

/// <summary>
/// Bulk action for Growth/Carcass: enable or disable both offers, or apply an overlimit
/// policy to both offers.
/// </summary>
public sealed record ExtrasBulkRequestDto(
    string Action,
    int? MaxUses = null,
    int? WindowHours = null,
    int? CooldownSeconds = null);

/// <summary>
/// Read-only preview of effective availability and thresholds. Unknown species get a
/// neutral result with no reason (no ReasonCode), so the browser can deactivate the CTA
/// and render a neutral message. Unknown vocabulary must never produce a false "yes".
/// </summary>
public sealed record ExtrasPreviewDto(
    string Species,
    EffectiveExtrasOffer Offer);

/// <summary>
/// Preisstaffelung v1: one extras offer with a duration-based Normal price. Both fields
/// (<see cref="OfferId"/>, <see cref="Price"/>) are required — there is no partial or defaulted
/// tier.
/// </summary>
public sealed record ExtrasPriceTierDto(
    string OfferId,
    int Price,
    IReadOnlyList<string> Species);

/// <summary>
/// Replaces the whole Normal price-tier list. Additions the admin made that do not exist in the
/// database yet show up in <see cref="CreatedOfferIds"/>; the backend uses that list to roll a
/// failed save back into a real delete (no blind cleanup). <see cref="ExpectedTiers"/> is the
/// last-seen server view for an optimistic check.
/// </summary>
public sealed record SaveExtrasPriceTiersRequestDto(
    IReadOnlyList<ExtrasPriceTierDto> Tiers,
    IReadOnlyList<string> CreatedOfferIds,
    IReadOnlyList<ExtrasPriceTierDto>? ExpectedTiers,
    bool Rollback = false);
