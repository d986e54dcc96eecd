using Alvefen.Contracts;
using Alvefen.Overlay.Utils;

namespace Alvefen.Overlay.Services;

/// <summary>Pure presentation rules for the Shop — no UI, no I/O, unit-testable. Prices and balances are display-only;
/// the Server re-prices and re-checks sufficiency.</summary>
public static class ShopPresentation
{
    public static ShopItemState DinoState(ShopDinoDto dino, long? balance) => Affordability(dino.Price, balance);

    /// <summary>Owning the skin (Inventory, <c>ShopSkinId</c>) wins over any balance — a skin you already have isn't
    /// "Not enough points".</summary>
    public static ShopItemState SkinState(ShopSkinDto skin, IReadOnlySet<string>? ownedShopIds, long? balance)
        => ownedShopIds is not null && ownedShopIds.Contains(skin.ShopSkinId) ? ShopItemState.Owned : Affordability(skin.Price, balance);

    /// <summary>Owned skins keyed by their Shop id; when the same id appears more than once the applied copy wins.</summary>
    public static IReadOnlyDictionary<string, OwnedSkinDto> OwnedByShopId(IEnumerable<OwnedSkinDto> owned)
        => owned.Where(s => !string.IsNullOrWhiteSpace(s.ShopSkinId))
            .GroupBy(s => s.ShopSkinId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.FirstOrDefault(s => s.Applied == true) ?? g.First(), StringComparer.Ordinal);

    /// <summary>The single canonical Owned set for both UI paths — the Shop cards (<c>SkinState</c>) and the Inventory
    /// list (<see cref="ShopState.OwnedShopIds"/>) — merging the durable server set (<paramref name="ownedByShopId"/>)
    /// with this client session's just-bought ids (<paramref name="boughtThisSession"/>) so a fresh purchase shows
    /// Owned before the Inventory round-trip lands. <c>null</c> only when the inventory is unknown (transient refresh
    /// failure) AND nothing was bought this session, so the gate fails <i>unknown</i> (suppress suggestive UI) rather
    /// than falsely "everything unowned" — the over-show this gate exists to prevent.</summary>
    public static IReadOnlySet<string>? OwnedShopIds(IReadOnlyDictionary<string, OwnedSkinDto>? ownedByShopId, IEnumerable<string> boughtThisSession)
    {
        var session = boughtThisSession.Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
        if (ownedByShopId is null && session.Count == 0) return null;
        var ids = new HashSet<string>(ownedByShopId?.Keys ?? Array.Empty<string>(), StringComparer.Ordinal);
        ids.UnionWith(session);
        return ids;
    }

    /// <summary>What the primary Inventory action does for an owned skin. An applied skin is Active; an unapplied one
    /// offers Apply only when it has a preset to apply.</summary>
    public static OwnedSkinAction OwnedAction(OwnedSkinDto? owned)
        => owned is null
            ? OwnedSkinAction.OwnedOnly
            : owned.Applied == true ? OwnedSkinAction.Active : !string.IsNullOrWhiteSpace(owned.PresetId) ? OwnedSkinAction.Apply : OwnedSkinAction.OwnedOnly;

    /// <summary>Join non-blank slim facts with a middot — dino status lines.</summary>
    public static string SlimLine(params string[] parts)
        => string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));

    /// <summary>Raw detail lines for a card <i>tooltip</i> — kept off the card so it stays balanced and readable.</summary>
    public static string DetailsTooltip(string name, IEnumerable<string> details)
        => string.Join("\n", new[] { name }.Concat(details).Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()).Distinct(StringComparer.Ordinal));

    private static ShopItemState Affordability(double? price, long? balance)
        => price is { } p && balance is { } b && p > b ? ShopItemState.NotEnoughPoints : ShopItemState.Available;

    /// <summary>Card headline: parent <see cref="ShopSkinDto.Name"/> when present (most authors use full casing);
    /// <see cref="ShopSkinDto.Species"/> only as fallback; anthropomorphic / not species-bound skins show
    /// <paramref name="badge"/>="Any species". Redundant "Species " prefix stripped when it duplicates the species.</summary>
    public static (string title, string badge) SkinTitle(ShopSkinDto skin)
    {
        // Anthropomorphic skins are not species-bound → headline from Name; badge names the affordance.
        var badge = skin.AllSpecies == true ? Loc.T("Shop_AllSpecies") : string.IsNullOrWhiteSpace(skin.Species) ? "" : skin.Species.Trim();
        var name = skin.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return (string.IsNullOrWhiteSpace(skin.Species) ? Loc.T("Shop_Skin") : skin.Species.Trim(), badge);
        }

        if (!string.IsNullOrWhiteSpace(skin.Species) && skin.AllSpecies != true)
        {
            var i = name.IndexOf(skin.Species.Trim(), StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                var cleaned = (name[..i] + " " + name[(i + skin.Species.Trim().Length)..]).Replace("   ", " ").Replace("  ", " ").Trim(' ', '-', '–', '·', '_');
                if (cleaned.Length > 0)
                {
                    return (cleaned, badge);
                }
            }
        }

        return (name, badge);
    }

    public static string DinoMeta(ShopDinoDto dino)
    {
        var parts = new List<string>();
        var gender = GenderLabel(dino.Gender);
        if (gender is not null)
        {
            parts.Add(gender);
        }

        if (VitalPercent.Whole(VitalPercent.OfFraction(dino.Growth, "shop.growth")) is { } whole)
        {
            parts.Add(Loc.F("Shop_Growth", whole.ToString(Loc.Culture)));
        }

        if (dino.IsPrimeElder == true) parts.Add(Loc.T("Shop_PrimeElder"));
        return string.Join(" · ", parts);
    }

    /// <summary>Raw <c>Dino.Gender</c> from <see cref="BuildProfileReader"/> is lowercase. Empty is treated as absent
    /// so the row can drop instead of lying.</summary>
    public static string? GenderLabel(string? gender)
        => gender?.Trim().ToLowerInvariant() switch
        { "" or null => null, "male" => Loc.T("Shop_Male"), "female" => Loc.T("Shop_Female"), "random" => Loc.T("Shop_RandomGender"), _ => gender!.Trim() };

    /// <summary>Only fields the mod exports — no synthetic expiry or copy.</summary>
    public static string SkinMeta(ShopSkinDto skin)
    {
        var parts = new List<string>();
        if (skin.SelectableVariations is > 0) parts.Add(Loc.F("Shop_Variations", skin.SelectableVariations.Value));
        if (skin.SelectablePatterns is > 0) parts.Add(Loc.F("Shop_Patterns", skin.SelectablePatterns.Value));
        if (skin.MaxUses is > 0) parts.Add(Loc.F("Shop_MaxUses", skin.MaxUses.Value));
        return string.Join(" · ", parts);
    }

    /// <summary>Server Point amounts are whole-number; round defensively so a spurious fraction can't leak.</summary>
    public static string Points(double amount, string? currencyLabel)
        => Math.Round(amount).ToString("N0", Loc.Culture) + " " + (string.IsNullOrWhiteSpace(currencyLabel) ? Loc.T("Shop_Points") : currencyLabel.Trim());

    /// <summary>Client-side search + state filter for a dino row. Mutation names match too, raw and as displayed.</summary>
    public static bool MatchesDino(ShopDinoDto dino, string query, ShopFilter filter, long? balance)
    {
        if (!string.IsNullOrWhiteSpace(query))
        {
            var q = query.Trim();
            var hit = Contains(dino.Species, q) || Contains(dino.Gender, q) || Contains(GenderLabel(dino.Gender), q)
                || dino.MutationNames?.Any(m => Contains(m, q) || Contains(MutationNameText.Display(m), q)) == true;
            if (!hit) return false;
        }

        return filter switch { ShopFilter.Available => DinoState(dino, balance) == ShopItemState.Available, ShopFilter.Owned => false, _ => true };
    }

    public static bool MatchesSkin(ShopSkinDto skin, string query, ShopFilter filter, IReadOnlySet<string>? ownedIds, long? balance)
    {
        if (!string.IsNullOrWhiteSpace(query))
        {
            var q = query.Trim();
            if (!Contains(skin.Name, q) && !Contains(skin.Species, q) && !Contains(skin.Category, q)) return false;
        }

        var state = SkinState(skin, ownedIds, balance);
        return filter switch { ShopFilter.Available => state == ShopItemState.Available, ShopFilter.Owned => state == ShopItemState.Owned, _ => true };
    }

    public static bool MatchesOwnedSkin(OwnedSkinDto skin, string query)
        => string.IsNullOrWhiteSpace(query) || Contains(skin.Name, query.Trim()) || Contains(skin.Species, query.Trim());

    private static bool Contains(string? value, string q) => value is not null && value.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>Confirm dialog lines: price + balance + remaining. Unknown catalog price → a single line saying the
    /// price is unavailable.</summary>
    public static IReadOnlyList<string> PriceLines(double? price, long? balance, string? currencyLabel)
    {
        if (price is not { } p) return [Loc.T("Shop_PriceUnknown")];
        var lines = new List<string> { Loc.F("Shop_DetailPrice", Points(p, currencyLabel)) };
        if (balance is { } b)
        {
            lines.Add(Loc.F("Shop_ConfirmBalance", Points(b, currencyLabel)));
            lines.Add(Loc.F("Shop_ConfirmAfter", Points(b - p, currencyLabel)));
        }

        return lines;
    }

    /// <summary>Same rules as the card — shown in the confirm dialog so the popup can't drift from the price on the tile.</summary>
    public static string ConfirmMessage(string productName, double? price, long? balance, string? currencyLabel)
    {
        if (price is not { } p) return Loc.F("Shop_ConfirmPlain", productName);
        var msg = Loc.F("Shop_ConfirmPrice", Points(p, currencyLabel));
        if (balance is { } b) msg += "\n\n" + Loc.F("Shop_ConfirmBalance", Points(b, currencyLabel)) + "\n" + Loc.F("Shop_ConfirmAfter", Points(b - p, currencyLabel));
        return msg;
    }
}
