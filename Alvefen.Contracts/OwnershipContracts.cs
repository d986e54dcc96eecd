/*
 * Immutable record contracts for feature capability, per-server feature entitlements and owner
 * branding. The capability row pairs a status and reason with an entitlement flag, and the
 * entitlement records carry a key, a flag and a mode. Both branding records have the same six
 * fields, written as an explicit constructor, init-only properties and a matching Deconstruct.
 * They therefore behave like positional records even though their properties are declared in the
 * body.
 */
namespace Alvefen.Contracts
{
    /// <summary>
    /// Describes runtime capability of a feature on a server.
    /// </summary>
    public sealed record FeatureCapabilityRowDto(
        string FeatureKey,
        string CapabilityStatus,
        string CapabilityReason,
        bool EntitlementEnabled);

    /// <summary>
    /// Enabled is nullable, so this record can carry a third state besides true and false; Mode is
    /// a separate string and nothing here derives it from Enabled.
    /// </summary>
    public sealed record OwnerServerFeatureEntitlementDto(
        string FeatureKey,
        bool? Enabled,
        string Mode);

    public sealed record SetServerFeatureEntitlementRequestDto(
        bool Enabled);

    public sealed record OwnerBrandingDto
    {
        /// <summary>
        /// OverlayTitle and CommunityUrl default to null, so callers may pass only the first four
        /// arguments; every value is stored as given, without checks.
        /// </summary>
        public OwnerBrandingDto(
            string DisplayName,
            string LogoUrl,
            string AccentColor,
            string SecondaryColor,
            string? OverlayTitle = null,
            string? CommunityUrl = null)
        {
            this.DisplayName = DisplayName;
            this.LogoUrl = LogoUrl;
            this.AccentColor = AccentColor;
            this.SecondaryColor = SecondaryColor;
            this.OverlayTitle = OverlayTitle;
            this.CommunityUrl = CommunityUrl;
        }

        public string DisplayName { get; init; }
        public string LogoUrl { get; init; }
        public string AccentColor { get; init; }
        public string SecondaryColor { get; init; }
        public string? OverlayTitle { get; init; }
        public string? CommunityUrl { get; init; }

        /// <summary>
        /// Declares all six outs, so positional deconstruction such as var (name, logo, accent,
        /// secondary, overlay, community) = dto needs six targets.
        /// </summary>
        public void Deconstruct(
            out string DisplayName,
            out string LogoUrl,
            out string AccentColor,
            out string SecondaryColor,
            out string? OverlayTitle,
            out string? CommunityUrl)
        {
            DisplayName = this.DisplayName;
            LogoUrl = this.LogoUrl;
            AccentColor = this.AccentColor;
            SecondaryColor = this.SecondaryColor;
            OverlayTitle = this.OverlayTitle;
            CommunityUrl = this.CommunityUrl;
        }
    }

    /// <summary>
    /// Has the same shape as OwnerBrandingDto but is a distinct record type, so record equality
    /// never treats an instance of one as equal to the other.
    /// </summary>
    public sealed record SaveBrandingRequestDto
    {
        public SaveBrandingRequestDto(
            string DisplayName,
            string LogoUrl,
            string AccentColor,
            string SecondaryColor,
            string? OverlayTitle = null,
            string? CommunityUrl = null)
        {
            this.DisplayName = DisplayName;
            this.LogoUrl = LogoUrl;
            this.AccentColor = AccentColor;
            this.SecondaryColor = SecondaryColor;
            this.OverlayTitle = OverlayTitle;
            this.CommunityUrl = CommunityUrl;
        }

        public string DisplayName { get; init; }
        public string LogoUrl { get; init; }
        public string AccentColor { get; init; }
        public string SecondaryColor { get; init; }
        public string? OverlayTitle { get; init; }
        public string? CommunityUrl { get; init; }

        public void Deconstruct(
            out string DisplayName,
            out string LogoUrl,
            out string AccentColor,
            out string SecondaryColor,
            out string? OverlayTitle,
            out string? CommunityUrl)
        {
            DisplayName = this.DisplayName;
            LogoUrl = this.LogoUrl;
            AccentColor = this.AccentColor;
            SecondaryColor = this.SecondaryColor;
            OverlayTitle = this.OverlayTitle;
            CommunityUrl = this.CommunityUrl;
        }
    }

    /// <summary>
    /// Pairs one branding value with a Source string; nothing here restricts which Source values
    /// occur.
    /// </summary>
    public sealed record OwnerBrandingFieldDto(
        string Value,
        string Source);
}
