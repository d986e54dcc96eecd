/*
 * Immutable records describing an extras shop: a shop holds a dino, an optional balance and
 * categories, each category lists offers, and a purchase request names an offer by the same kind
 * and id pair that each offer carries.
 */
using System.Collections.Generic;

namespace Alvefen.Contracts
{
    public sealed record ExtrasDinoDto(string Species, double Growth);

    /// <summary>
    /// The usage counts, window length and cooldown are nullable ints, so an offer can leave any of
    /// them unset.
    /// </summary>
    public sealed record ExtrasOfferDto(
        ExtrasOfferKind Kind,
        string          Id,
        string          Title,
        string          Description,
        int             Price,
        bool            Available,
        string          ReasonCode,
        string          Reason,
        int?            UsesUsed,
        int?            UsesMax,
        int?            WindowHours,
        int?            CooldownRemainingSec,
        string          Badge);

    public sealed record ExtrasCategoryDto(
        string                     Key,
        string                     Title,
        string                     Note,
        IReadOnlyList<ExtrasOfferDto> Offers);

    /// <summary>
    /// Balance is a nullable long, so a shop can omit it.
    /// </summary>
    public sealed record ExtrasShopDto(
        bool                              Ready,
        string                            Notice,
        string                            NoticeCode,
        ExtrasDinoDto                     Dino,
        bool                              Online,
        long?                             Balance,
        IReadOnlyList<ExtrasCategoryDto> Categories);

    public sealed record BuyExtrasRequestDto(
        ExtrasOfferKind Kind,
        string          OfferId);
}
