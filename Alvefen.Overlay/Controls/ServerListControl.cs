using System.Windows;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Controls;

/// <summary>
/// The player's servers as a pick list (login and server selection windows):
/// usable servers can be selected, the others show why they are unavailable.
/// </summary>
public sealed class ServerListControl : UserControl
{
    private readonly ListBox _list = new()
    {
        MaxHeight = 260,
        Background = System.Windows.Media.Brushes.Transparent,
        BorderThickness = new Thickness(0),
    };

    public ServerListControl()
    {
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        Content = _list;
    }

    /// <summary>The selected usable server, or null.</summary>
    public ServerSummaryDto? SelectedServer =>
        (_list.SelectedItem as ListBoxItem)?.Tag is ServerSummaryDto { IsUsable: true } server ? server : null;

    public void SetServers(IReadOnlyList<ServerSummaryDto> servers)
    {
        var previous = SelectedServer?.ServerId;
        _list.Items.Clear();
        foreach (var server in servers)
        {
            var row = new StackPanel { Margin = new Thickness(4, 6, 4, 6) };
            var name = new TextBlock { Text = server.ServerName, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            name.SetResourceReference(TextBlock.ForegroundProperty, "NxTextPrimary");
            row.Children.Add(name);
            if (!server.IsUsable)
            {
                var reason = new TextBlock
                {
                    Text = $"{ServerAvailabilityText.Badge(server.AvailabilityState)} · {ServerAvailabilityText.ReasonOrFallback(server)}",
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                };
                reason.SetResourceReference(TextBlock.ForegroundProperty, "NxTextMuted");
                row.Children.Add(reason);
            }

            var item = new ListBoxItem { Content = row, Tag = server, IsEnabled = server.IsUsable };
            _list.Items.Add(item);
            if (server.IsUsable && server.ServerId == previous) _list.SelectedItem = item;
        }

        if (_list.SelectedItem is null)
        {
            var usable = _list.Items.OfType<ListBoxItem>().Where(i => i.IsEnabled).ToList();
            if (usable.Count == 1) _list.SelectedItem = usable[0];
        }
    }
}
