using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.StatusHud;

/// <summary>
/// The HUD's five vital percents (fed live, 0–100 per <see cref="VitalMetrics"/>.Percent). A null member means no sample for that
/// metric from that source. <see cref="None"/> is the all-null sentinel used when
/// no source has anything to offer.
/// </summary>
public sealed record HudVitalsPercent(
    double? Health, double? Hunger, double? Thirst, double? Stamina, double? Growth)
{
    /// <summary>
    /// Records compare by value, so a fallback sample whose five fields are all null equals this
    /// sentinel, and Compose never flags that sample stale.
    /// </summary>
    public static readonly HudVitalsPercent None = new(null, null, null, null, null);
}

/// <summary>A vitals sample plus the moment it was taken (the owner's freshness source).</summary>
public sealed record HudVitalsReading(HudVitalsPercent Values, DateTimeOffset SampledAt);

/// <summary>
/// Every source the HUD can draw from, as raw inputs: the nullable server-direct
/// sample, the game-agent sample, the cached last live sample, the latched
/// nutrients, and when those nutrients were last refreshed.
/// <paramref name="NutrientsStale"/> marks the owner's nutrient feed as stale: the
/// latched values are still served until they expire, but are flagged stale.
/// </summary>
public sealed record HudVitalsSources(
    HudVitalsPercent? ServerDirect,
    HudVitalsReading? GameAgent,
    HudVitalsReading? Fallback,
    StatusHudNutrients? Nutrients,
    DateTimeOffset? NutrientsAt,
    bool NutrientsStale = false);

/// <summary>
/// Pure chooser composing the local HUD's effective vitals + nutrients.
/// Vitals priority: live server-direct values > a game-agent sample within
/// <see cref="GameAgentLiveFor"/> > the cached fallback sample (shown as one
/// coherent frame, flagged stale once older than <see cref="LiveFor"/>) > nothing.
/// <para><b>Nutrients</b> are shown until older than <see cref="NutrientsExpire"/>
/// and are flagged stale once older than <see cref="NutrientsLiveFor"/> or while
/// the owner's feed is marked stale (<see cref="HudVitalsSources.NutrientsStale"/>).</para>
/// </summary>
public static class HudVitalsPriority
{
    /// <summary>
    /// These are the strings Compose reports as the vitals source in StatusHudValues. The simple
    /// overload reports null instead.
    /// </summary>
    public const string SourceServerDirect = "server-direct";
    public const string SourceGameAgent    = "game-agent";
    public const string SourceFallback     = "fallback";
    public const string SourceNone         = "none";

    /// <summary>
    /// A cached fallback sample older than this is flagged stale.
    /// </summary>
    public static readonly TimeSpan LiveFor = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A game-agent sample up to this old is used when there is no server-direct
    /// sample, instead of dropping to the older fallback.
    /// </summary>
    public static readonly TimeSpan GameAgentLiveFor = TimeSpan.FromSeconds(3);

    /// <summary>Latched nutrients older than this are flagged stale.</summary>
    public static readonly TimeSpan NutrientsLiveFor = LiveNutrients.Fresh;

    /// <summary>
    /// Latched nutrients older than this are no longer shown.
    /// </summary>
    public static readonly TimeSpan NutrientsExpire = LiveNutrients.Expire;

    /// <param name="serverLive">Current server-direct values, or null if the
    /// player is absent / the provider or feed is unavailable (→ fall to fallback).</param>
    /// <param name="fallback">Current game-agent/server fallback percents (null fields allowed).</param>
    /// <param name="nutrients">Current water/food values pushed by the owner, or
    /// null if unknown.</param>
    public static StatusHudValues Compose(
        HudVitalsPercent? serverLive, HudVitalsPercent? fallback, StatusHudNutrients? nutrients)
    {
        // When serverLive is null, fallback must be non-null. Otherwise reading its fields throws.
        // This overload never flags vitals or nutrients stale and reports no source.
        var live = serverLive ?? fallback!;
        return new StatusHudValues(
            live.Health,
            live.Hunger,
            live.Thirst,
            live.Stamina,
            live.Growth,
            nutrients,
            false,
            false,
            null);
    }

    /// <summary>
    /// Full-source composition with staleness: live server vitals win; else a live
    /// game-agent sample (within <see cref="GameAgentLiveFor"/>) is used; else the
    /// cached sample is shown as a coherent last-known set, flagged stale beyond
    /// <see cref="LiveFor"/>.
    /// </summary>
    public static StatusHudValues Compose(HudVitalsSources s, DateTimeOffset now)
    {
        // Nutrients: shown until older than NutrientsExpire.
        StatusHudNutrients? nutrients =
            s.Nutrients is not null && s.NutrientsAt is { } nAt
            && now - nAt <= NutrientsExpire
                ? s.Nutrients : null;
        // Stale only while the values are still renderable: either the owner's
        // feed is marked stale or the values are older than NutrientsLiveFor.
        var nutrientsStale = nutrients is not null
            && (s.NutrientsStale || now - s.NutrientsAt!.Value > NutrientsLiveFor);

        string? source;
        HudVitalsPercent draw;
        bool stale;
        // Matching ServerDirect first means the guarded cases below run only when no server-direct
        // sample exists. A present server-direct sample always wins, whatever its content.
        switch (s.ServerDirect)
        {
            case not null:
                draw = s.ServerDirect;
                stale = false;
                source = SourceServerDirect;
                break;
            // The age bound is inclusive. With SampledAt at 10:00:00, now 10:00:03 still uses the
            // agent, but 10:00:03.1 drops to the cached fallback.
            case var _ when s.GameAgent is { } agent && now - agent.SampledAt <= GameAgentLiveFor:
                draw = agent.Values;
                stale = false;
                source = SourceGameAgent;
                break;
            // The fallback is shown whatever its age, and only the flag changes. A sample 5s old
            // is not stale, but one 6s old is.
            case var _ when s.Fallback is { } fb:
                draw = fb.Values;
                // A cached snapshot within LiveFor is coherent last-known data
                // (not flagged stale); beyond it the values are flagged stale.
                stale = draw != HudVitalsPercent.None && now - fb.SampledAt > LiveFor;
                source = SourceFallback;
                break;
            // Reached only when no source has anything, so every vital is null and nothing is
            // flagged stale.
            default:
                draw = HudVitalsPercent.None;
                stale = false;
                source = SourceNone;
                break;
        }

        return new StatusHudValues(
            draw.Health,
            draw.Hunger,
            draw.Thirst,
            draw.Stamina,
            draw.Growth,
            nutrients,
            stale,
            nutrientsStale,
            source);
    }
}
