using System.Text.Json.Nodes;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>The kind of offer in an <see cref="ExtrasTierOffer"/>.</summary>
public enum ExtrasTierChange
{
    /// <summary>The base offer itself serving the single tier.</summary>
    Base,

    /// <summary>A new offer cloned from the base offer.</summary>
    Created,

    /// <summary>An existing tier among those being replaced, kept as it is.</summary>
    Unchanged,

    /// <summary>An existing tier among those being replaced, rewritten.</summary>
    Changed,
}

/// <summary>
/// One offer in a computed tier plan. Species: empty list = unrestricted.
/// </summary>
public sealed record ExtrasTierOffer(
    string OfferId,
    int Price,
    IReadOnlyList<string> Species,
    ExtrasTierChange Change);

/// <summary>
/// A computed tier plan: the rewrite needed to split one AldaDex skin offer into several
/// price/species tiers. Compute-only; the caller applies Result verbatim.
/// </summary>
public sealed class ExtrasTierPlan
{
    internal ExtrasTierPlan(
        ExtrasOfferKind kind,
        string baseOfferId,
        string baseLabel,
        int basePrice,
        JsonObject source,
        JsonObject result,
        IReadOnlyList<string> baseSpecies,
        IReadOnlyList<ExtrasTierOffer> tiers,
        IReadOnlyList<(string OfferId, int Cost)> removed,
        IReadOnlyList<ExtrasPriceTierDto> previousTiers)
    {
        Kind = kind;
        BaseOfferId = baseOfferId;
        BaseLabel = baseLabel;
        BasePrice = basePrice;
        Source = source;   // the file exactly as parsed — the no-change baseline
        Result = result;
        BaseSpecies = baseSpecies;
        Tiers = tiers;
        Removed = removed;
        PreviousTiers = previousTiers;
    }

    public ExtrasOfferKind Kind { get; }
    public string BaseOfferId { get; }
    public string BaseLabel { get; }

    /// <summary>The base offer's cost in the parsed file.</summary>
    public int BasePrice { get; }

    /// <summary>The file exactly as parsed — the no-change baseline.</summary>
    internal JsonObject Source { get; }

    /// <summary>The rewritten file, the apply input.</summary>
    internal JsonObject Result { get; }

    public IReadOnlyList<string> BaseSpecies { get; }
    public IReadOnlyList<ExtrasTierOffer> Tiers { get; }
    public IReadOnlyList<(string OfferId, int Cost)> Removed { get; }

    /// <summary>Alvefen' stored tier set at load time — drives the "changes Alvefen" flag.</summary>
    public IReadOnlyList<ExtrasPriceTierDto> PreviousTiers { get; }

    /// <summary>The tier set to store in Alvefen.</summary>
    public IReadOnlyList<ExtrasPriceTierDto> AlvefenTiers =>
        Tiers.Select(t => new ExtrasPriceTierDto(t.OfferId, t.Price, t.Species)).ToList();

    /// <summary>The offer IDs this save creates.</summary>
    public IReadOnlyList<string> CreatedOfferIds =>
        Tiers.Where(t => t.Change == ExtrasTierChange.Created).Select(t => t.OfferId).ToList();

    /// <summary>Whether applying changes the AldaDex file.</summary>
    public bool ChangesAldaDex =>
        Removed.Count > 0 || Tiers.Any(t => t.Change is not (ExtrasTierChange.Base or ExtrasTierChange.Unchanged));

    /// <summary>Whether applying would change Alvefen' tier storefront.</summary>
    public bool ChangesAlvefen => !ExtrasPriceTierPlanner.SameTierSet(AlvefenTiers, PreviousTiers);

    /// <summary>True when applying changes anything.</summary>
    public bool HasChanges => ChangesAldaDex || ChangesAlvefen;

    public string ResultJson => Result.ToJsonString();
}
