/*
 * Records for proximity voice settings: the read model pairs nullable current values with defaults
 * and range bounds, while the request carries only caller-supplied values.
 */
namespace Alvefen.Contracts;

public sealed record CustomerServerVoiceSettingsDto(
    bool ProximityEnabled,
    double? RangeMeters,
    double DefaultRangeMeters,
    double MinRangeMeters,
    double MaxRangeMeters,
    DateTimeOffset? ChangedAt)
{
    /// <summary>
    /// These sit outside the positional constructor, so they stay null, zero or false when an
    /// initializer omits them.
    /// </summary>
    public double? FalloffStartMeters { get; init; }
    public double DefaultFalloffStartMeters { get; init; }
    public double? MinVolume { get; init; }
    public double DefaultMinVolume { get; init; }
    public bool NamesHidden { get; init; }
    public bool NearbyHidden { get; init; }
}

public sealed record SetCustomerServerVoiceSettingsRequestDto(
    bool ProximityEnabled,
    double? RangeMeters)
{
    public double? FalloffStartMeters { get; init; }
    public double? MinVolume { get; init; }
    /// <summary>
    /// Nullable so a request can omit the flag, unlike the plain bool in the read model.
    /// </summary>
    public bool? NamesHidden { get; init; }
    public bool? NearbyHidden { get; init; }
}
