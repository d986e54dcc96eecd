/*
 * Holds the overlay's branding settings as observable fields; the ObservableProperty attribute
 * generates the public properties that raise change notifications for bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace Alvefen.Overlay.Services;

public partial class BrandingContext : ObservableObject
{
    [ObservableProperty]
    private string brandName = "Alvefen";

    [ObservableProperty]
    private string overlayTitle = "ALVEFEN OVERLAY";

    [ObservableProperty]
    private string? logoUrl;

    [ObservableProperty]
    private ImageSource? logo;

    [ObservableProperty]
    private string accentColor = "#30F7FF";

    [ObservableProperty]
    private string secondaryColor = "#63FFA0";

    [ObservableProperty]
    private string serverDisplayName = "Alvefen Development";

    [ObservableProperty]
    private string? communityUrl;

    /// <summary>
    /// Assigns through the generated properties rather than the fields, so each reset raises change
    /// notifications. The literals here repeat the field initializers and must be kept matching
    /// them for a reset to restore the startup state.
    /// </summary>
    public void ResetToDefaults()
    {
        BrandName = "Alvefen";
        OverlayTitle = "ALVEFEN OVERLAY";
        LogoUrl = null;
        Logo = null;
        AccentColor = "#30F7FF";
        SecondaryColor = "#63FFA0";
        ServerDisplayName = "Alvefen Development";
        CommunityUrl = null;
    }
}
