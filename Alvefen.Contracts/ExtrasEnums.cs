namespace Alvefen.Contracts;

/// <summary>Kind of an extras offer.</summary>
public enum ExtrasOfferKind
{
    Growth = 0,

    Carcass = 1,

    TopRank = 2,

    VipPackage = 3,
}

/// <summary>How a species rule shapes the price of an offer (see <see cref="ExtrasRules.PriceFor"/>).</summary>
public enum ExtrasPriceMode
{
    Inherit = 0,

    Surcharge = 1,

    FixedTotal = 2,
}
