/*
 * Immutable records describing what an admin palette shows at one moment: players, tabs, server
 * pages, an optional selected player, and search, load and refresh flags.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin
{
    public sealed record AdminPaletteSnapshot(
        bool PlayerSearch,
        bool PlayersLoaded,
        IReadOnlyList<AdminPalettePlayer> Players,
        IReadOnlyList<AdminPaletteTab> Tabs,
        IReadOnlyList<AdminPaletteServerPage> ServerPages,
        AdminPaletteSelection? Selection,
        bool CanRefresh)
    {
        /// <summary>
        /// Shared default with every flag false, empty lists and no selection.
        /// </summary>
        public static AdminPaletteSnapshot Empty { get; } = new(false, false, Array.Empty<AdminPalettePlayer>(), Array.Empty<AdminPaletteTab>(), Array.Empty<AdminPaletteServerPage>(), null, false);
    }

    public sealed record AdminPaletteSelection(string SteamId, string Name, bool CanGoTo, bool CanBring, bool CanOpenGarage, bool CanOpenWallet);
}
