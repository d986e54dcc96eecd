namespace Alvefen.Overlay.Services;

/// <summary>State filter of the Shop lists.</summary>
public enum ShopFilter
{
    All,
    Available,
    Owned,
}

/// <summary>What a Shop card shows for an item.</summary>
public enum ShopItemState
{
    Available,
    NotEnoughPoints,
    Owned,
}

/// <summary>The primary Inventory action for an owned skin.</summary>
public enum OwnedSkinAction
{
    OwnedOnly,
    Apply,
    Active,
}
