/*
 * Immutable records carrying branding settings and boolean feature and entitlement flags.
 */
namespace Alvefen.Contracts;

/// <summary>
/// OverlayTitle and CommunityUrl default to null when omitted; the four other strings are required.
/// </summary>
public sealed record BootstrapBrandingDto(
    string Name,
    string LogoUrl,
    string AccentColor,
    string SecondaryColor,
    string? OverlayTitle = null,
    string? CommunityUrl = null);

/// <summary>
/// Every flag is required, and positional construction depends on argument order.
/// </summary>
public sealed record FeaturesDto(
    bool Players,
    bool Map,
    bool Weather,
    bool Time,
    bool WorldObjects,
    bool Admin,
    bool Garage,
    bool AiMap,
    bool Voice,
    bool Determined);

public sealed record EntitlementsDto(
    bool Garage,
    bool Skin,
    bool Map,
    bool Voice);
