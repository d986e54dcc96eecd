/*
 * Records describing a customer server with its effective features, plus request bodies for
 * renaming it and setting its website.
 */
namespace Alvefen.Contracts;

public sealed record CustomerServerDto(
    Guid Id,
    string DisplayName,
    bool Active,
    string Provider,
    bool HasBrandingOverride,
    IReadOnlyList<EffectiveFeatureStateDto> Features)
{
    /// <summary>
    /// Init-only, so it stays null unless an object initializer sets it.
    /// </summary>
    public string? AldaDexWebsiteSlug { get; init; }
}

public sealed record RenameCustomerServerRequestDto(string DisplayName);

public sealed record SetCustomerServerWebsiteRequestDto(string Website);
