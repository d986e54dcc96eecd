using System.Text.Json.Serialization;

namespace Alvefen.Contracts
{
    /// <summary>
    /// The branding summary card data: override values + derived live-state fallbacks.
    /// </summary>
    public sealed record OwnerServerBrandingDto(
        OwnerBrandingFieldDto DisplayName,
        OwnerBrandingFieldDto OverlayTitle,
        OwnerBrandingFieldDto LogoUrl,
        OwnerBrandingFieldDto AccentColor,
        OwnerBrandingFieldDto SecondaryColor,
        bool HasOverride,
        string RawDisplayName,
        string RawOverlayTitle,
        string RawLogoUrl,
        string RawAccentColor,
        string RawSecondaryColor
    );

    /// <summary>
    /// Request payload for saving the server branding.
    /// </summary>
    public sealed record SaveServerBrandingRequestDto(
        string? DisplayName,
        string? OverlayTitle,
        string? LogoUrl,
        string? AccentColor,
        string? SecondaryColor
    );

    /// <summary>
    /// Returned after a logo image has been successfully uploaded.
    /// </summary>
    public sealed record UploadedLogoDto(string Url);

}
