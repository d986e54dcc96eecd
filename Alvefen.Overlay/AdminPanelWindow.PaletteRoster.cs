using System.Linq;
using System.Windows.Controls;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>The rail entry's label — the TextBlock that SetRailItem puts after the glyph.</summary>
    private static string RailLabel(Button tab) =>
        (tab.Content as Panel)?.Children.OfType<TextBlock>().LastOrDefault()?.Text ?? (string)tab.Tag!;

    /// <summary>The roster row of a player among the rows the list shows now (search and filter applied), or null.</summary>
    private PlayerRow? PlayerRowFor(string steamId) =>
        _players.Items.OfType<PlayerRow>().FirstOrDefault(r => r.Player.SteamId == steamId);
}
