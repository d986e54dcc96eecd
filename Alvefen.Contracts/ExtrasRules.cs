namespace Alvefen.Contracts;

/// <summary>Pure offer math, shared by the agent (actual merging) and the admin UI
/// (live preview) so the preview can never disagree with what players get.</summary>
public static class ExtrasRules
{
    /// <summary>Upper bound for any configured price.</summary>
    public const int MaxPriceValue = 10_000_000;
    /// <summary>
    /// Growth offers have no shop cooldown or daily cap, so a cooldown comes only from a positive
    /// rule value.
    /// </summary>
    public static EffectiveExtrasOffer Growth(GrowthShopMirrorDto shop, GrowthOfferMirrorDto offer,
        ExtrasOfferSettingDto? setting, IReadOnlyList<ExtrasSpeciesRuleDto> rules, string species)
    {
        var rule = Find(rules, species);
        var (available, reason) = Availability(shop.Enabled, setting, rule);
        var (price, charge) = PriceFor(offer.Price, rule);
        return new EffectiveExtrasOffer(
            ExtrasOfferKind.Growth, offer.Id, offer.Label, available, reason, price,
            offer.Mode, offer.Growth,
            Bones: null,
            MaxUses: Stricter(offer.Limit, rule?.MaxUses),
            WindowHours: Longer(offer.WindowHours, rule?.WindowHours),
            CooldownSeconds: Longer(null, rule?.CooldownSeconds > 0 ? rule.CooldownSeconds : null),
            MaxPerDay: null,
            BasePrice: offer.Price,
            AdditionalCharge: charge,
            PriceMode: rule?.PriceMode ?? ExtrasPriceMode.Inherit,
            PriceValue: rule?.PriceValue);
    }

    /// <summary>
    /// Carcass limits count under a 24-hour window that a species rule may only lengthen. Cooldown
    /// combines the shop's own and the rule's, and the longer one wins.
    /// </summary>
    public static EffectiveExtrasOffer Carcass(CarcassMirrorDto shop, CarcassOfferMirrorDto offer,
        ExtrasOfferSettingDto? setting, IReadOnlyList<ExtrasSpeciesRuleDto> rules, string species)
    {
        var rule = Find(rules, species);
        var (available, reason) = Availability(shop.Enabled, setting, rule);
        // A daily cap of 0 or below means no cap.
        int? shopMaxPerDay = shop.MaxPerDay > 0 ? shop.MaxPerDay : null;
        // A usage limit without a window still needs one to count under.
        var limited = rule?.MaxUses != null || shopMaxPerDay != null;
        var (price, charge) = PriceFor(offer.Price, rule);
        return new EffectiveExtrasOffer(
            ExtrasOfferKind.Carcass, offer.Id, offer.Label, available, reason, price,
            GrowthMode: null,
            Growth: offer.Growth,
            Bones: offer.Bones,
            MaxUses: Stricter(shopMaxPerDay, rule?.MaxUses),
            WindowHours: limited ? Longer(24, rule?.WindowHours) : null,
            CooldownSeconds: Longer(shop.CooldownSec > 0 ? shop.CooldownSec : null, rule?.CooldownSeconds),
            MaxPerDay: shopMaxPerDay,
            BasePrice: offer.Price,
            AdditionalCharge: charge,
            PriceMode: rule?.PriceMode ?? ExtrasPriceMode.Inherit,
            PriceValue: rule?.PriceValue);
    }

    /// <summary>What the player pays and how much of that is this plugin's charge,
    /// under one species rule. AldaDex charges its own price; the modes below
    /// shape the part this plugin adds on top of it:
    ///   Inherit    — nothing extra; Price is AldaDex's own total.
    ///   Surcharge  — AldaDex’s own price plus the configured credits.
    ///   FixedTotal — the configured amount is the whole price (never below
    ///                AldaDex’s; the admin validation refuses that upfront).</summary>
    public static (int Price, int AdditionalCharge) PriceFor(int basePrice, ExtrasSpeciesRuleDto? rule)
    {
        // A surcharge of null or 0, or a fixed total at or below the base price, adds nothing, so
        // the player pays the base price.
        int charge = rule?.PriceMode switch
        {
            ExtrasPriceMode.Surcharge when rule.PriceValue is > 0 and var extra => extra,
            ExtrasPriceMode.FixedTotal when rule.PriceValue is { } target => Math.Max(0, target - basePrice),
            _ => 0,
        };
        // Throws OverflowException rather than wrapping when basePrice plus the charge exceeds
        // int. For example, base 500 with a fixed total of 800 gives (800, 300), and with a
        // surcharge of 200 gives (700, 200).
        return checked((basePrice + charge, charge));
    }

    /// <summary>Save-time check of one species rule against its own base offer.
    /// AldaDex itself never sees amounts below its price, so the only impossible
    /// inputs are: a nonpositive/absurd surcharge, a missing or absurd fixed amount,
    /// and a fixed amount below the base price the player would otherwise pay.</summary>
    public static IReadOnlyList<string> ValidatePrice(ExtrasPriceMode mode, int? value, int basePrice)
    {
        var problems = new List<string>();
        switch (mode)
        {
            case ExtrasPriceMode.Inherit:
                if (value != null) problems.Add("„AldaDex-Preis“ hat keinen eigenen Betrag.");
                break;
            case ExtrasPriceMode.Surcharge:
                // A null surcharge also fails this test.
                if (value is not > 0)
                    problems.Add("Der Aufpreis muss größer als 0 sein.");
                else if (value > MaxPriceValue)
                    problems.Add($"Der Aufpreis darf höchstens {MaxPriceValue:N0} betragen.");
                break;
            case ExtrasPriceMode.FixedTotal:
                // A fixed total equal to the base price is accepted and charges nothing extra.
                if (value is null)
                    problems.Add("Bitte einen Endpreis angeben.");
                else if (value < basePrice)
                    problems.Add("Der Endpreis darf aktuell nicht unter dem AldaDex-Basispreis liegen.");
                else if (value > MaxPriceValue)
                    problems.Add($"Der Endpreis darf höchstens {MaxPriceValue:N0} betragen.");
                break;
            default:
                problems.Add("Unbekannter Preismodus.");
                break;
        }
        // An empty list means the value may be saved.
        return problems;
    }

    /// <summary>Global gates first, then the species rule. Without an own rule the
    /// admin's default for the offer applies, otherwise the offer is enabled.</summary>
    public static (bool Available, string? Reason) Availability(
        bool baseEnabled, ExtrasOfferSettingDto? setting, ExtrasSpeciesRuleDto? rule)
    {
        // A missing setting does not block the offer; only an explicit Active = false does.
        if (!baseEnabled || setting is { Active: false })
            return (false, "extras_not_offered");
        // The enum's default value counts as "no own setting" and falls through to the admin
        // default, then to Enabled.
        var availability = rule?.Availability is { } own && own != default
            ? own
            : setting?.DefaultAvailability ?? SpeciesAvailability.Enabled;
        return availability == SpeciesAvailability.Disabled
            ? (false, "extras_species_blocked")
            : (true, null);
    }

    /// <summary>Whether the current growth versus the configured target grants
    /// anything (0.0001 tolerance).</summary>
    public static bool CannotGrow(string? mode, double? target, double currentGrowth) =>
        mode == "set" ? currentGrowth >= (target ?? 1.0) - 0.0001 : currentGrowth >= 0.9999;

    /// <summary>Admin-side check of one per-species rule against the real global
    /// parameters: overrides may only be stricter, never laxer.</summary>
    public static IReadOnlyList<string> ValidateStricter(
        ExtrasSpeciesRuleDto rule, int? baseMaxUses, int? baseWindowHours, int? baseCooldown)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(rule.SpeciesKey)) problems.Add("Species fehlt.");
        if (rule.MaxUses is < 0) problems.Add("Nutzungen dürfen nicht negativ sein.");
        // A null base limit means there is no ceiling to compare against.
        if (rule.MaxUses is { } max && baseMaxUses is { } baseMax && max > baseMax)
            problems.Add($"Nutzungen dürfen nur strenger sein (höchstens {baseMax}).");
        // A null window passes; 720 hours is 30 days.
        if (rule.WindowHours is < 1 or > 720) problems.Add("Zeitfenster: 1 bis 720 Stunden.");
        if (rule.WindowHours is { } window && baseWindowHours is { } baseWindow && window < baseWindow)
            problems.Add($"Zeitfenster darf nur länger sein (mindestens {baseWindow} h).");
        // 604800 seconds is 7 days.
        if (rule.CooldownSeconds is < 0 or > 604800) problems.Add("Cooldown: 0 bis 7 Tage.");
        if (rule.CooldownSeconds is { } cd && baseCooldown is { } baseCd && cd < baseCd)
            problems.Add($"Cooldown darf nur länger sein (mindestens {baseCd} s).");
        return problems;
    }

    /// <summary>
    /// Keys match case-insensitively and the first match wins when there are duplicates. A null
    /// species never matches a rule.
    /// </summary>
    public static ExtrasSpeciesRuleDto? Find(IReadOnlyList<ExtrasSpeciesRuleDto> rules, string? species) =>
        species is null ? null : rules.FirstOrDefault(r => string.Equals(r.SpeciesKey, species, StringComparison.OrdinalIgnoreCase));

    // A rule may only be stricter than the global limit; without a global limit it
    // decides for itself.
    private static int? Stricter(int? baseValue, int? overrideValue) =>
        overrideValue is { } o ? (baseValue is { } b ? Math.Min(b, o) : o) : baseValue;

    /// <summary>
    /// For windows and cooldowns the larger value is the stricter one. For example, a base of 24 h
    /// with a rule of 48 h gives 48, and a rule of 12 h still gives 24.
    /// </summary>
    private static int? Longer(int? baseValue, int? overrideValue) =>
        overrideValue is { } o ? (baseValue is { } b ? Math.Max(b, o) : o) : baseValue;

    /// <summary>The catalog text the game shows before asking: name and description,
    /// with a description generated from the offer when none is configured.</summary>
    public static (string Title, string Description) Present(EffectiveExtrasOffer offer, string? customDescription)
    {
        // Growth is a fraction, so 0.5 shows as 50 %; a missing growth shows 0 %.
        var growthPercent = (int)Math.Round((offer.Growth ?? 0) * 100);
        var description = customDescription ?? offer.Kind switch
        {
            ExtrasOfferKind.Growth => offer.GrowthMode == "set"
                ? $"Setzt deinen aktuellen Dino auf {growthPercent} % Wachstum."
                : $"Fügt deinem aktuellen Dino {growthPercent} % Wachstum hinzu.",
            ExtrasOfferKind.Carcass => offer.Bones == true
                ? "Lässt ein Skelett vor deinem Dino erscheinen (Knochen)."
                : "Lässt passende Nahrung vor deinem Dino erscheinen.",
            _ => "",
        };
        return (offer.Name, description);
    }
}
