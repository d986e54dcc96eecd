namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>What picking a command palette entry does.</summary>
public enum AdminPaletteKind
{
    Player,
    PlayersLoading,
    Tab,
    ServerPage,
    TeleportGoTo,
    TeleportBring,
    OpenGarage,
    OpenWallet,
    Refresh,
}

/// <summary>The group a command palette entry is listed under.</summary>
public enum AdminPaletteSection
{
    Recent,
    Players,
    Actions,
    Navigation,
}
