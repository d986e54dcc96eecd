using System.Windows;
using System.Windows.Controls;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.PlayerWeb;

namespace Alvefen.Overlay;

// Skin editor side panel pieces: the presets/owned-skins tabs, the owned skins' apply and sell,
// the recent colours and the standalone editor's remembered position.
public partial class MainWindow
{
    /// <summary>How many recently picked colours the colour panel keeps.</summary>
    private const int SkinRecentColorsMax = 10;

    /// <summary>One tab of the presets panel (PRESETS / OWNED SKINS); the active one is the primary button.</summary>
    private Button PresetTabButton(string text, bool active, Action click)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource(active ? "NxPrimaryButtonStyle" : "NxGhostButtonStyle"),
            Height = 26,
            FontSize = PlayerMapLabelSize,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 6, 0),
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>The apply button and its notice follow the skin's readiness, the website sign-in and the
    /// entitlement (SkinApplyPresentation); while an apply runs the button shows it and stays off.</summary>
    private void ApplyEntitlementAvailability(SkinEditorModel model, Button apply, TextBlock notice)
    {
        var gate = SkinApplyPresentation.Gate(model.CanApply, App.PlayerWebsite.State, App.PlayerWebsite.CanSetSkin);
        apply.Content = _skinApplyBusy ? SkinEditorModel.ApplyingText : SkinApplyPresentation.ButtonText(gate, model.PageState);
        apply.IsEnabled = !_skinApplyBusy && SkinApplyPresentation.CanPress(gate);
        var shown = SkinApplyPresentation.Notice(gate);
        notice.Text = shown is { } n ? (string.IsNullOrEmpty(n.Body) ? n.Title : n.Title + " " + n.Body) : "";
        notice.Visibility = shown is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Applies an owned skin to the active dino; an API error is shown by SafeSkinAction.</summary>
    private async Task ApplyOwnedAsync(OwnedSkinDto skin)
    {
        if (string.IsNullOrWhiteSpace(skin.PresetId)) return;
        await SafeSkinAction(async () =>
        {
            var result = await App.AlvefenApi.ApplyOwnedSkinAsync(skin.PresetId, CancellationToken.None);
            if (result.Error is not null)
            {
                throw new InvalidOperationException(AlvefenErrorText.Describe(result.Error));
            }
        });
    }

    /// <summary>Sells an owned skin back after the player confirmed it.</summary>
    private async Task ResellOwnedAsync(OwnedSkinDto skin)
    {
        if (string.IsNullOrWhiteSpace(skin.PresetId)) return;
        var name = skin.Name ?? skin.Species ?? "Skin";
        if (!ConfirmDialogWindow.Ask(this, Loc.T("Skin_SellTitle"), string.Format(Loc.T("Skin_SellText"), name),
                Loc.T("Skin_Sell"), Loc.T("Skin_Cancel")))
        {
            return;
        }

        await SafeSkinAction(async () =>
        {
            var result = await App.AlvefenApi.SellOwnedSkinAsync(skin.PresetId, CancellationToken.None);
            if (result.Error is not null)
            {
                throw new InvalidOperationException(AlvefenErrorText.Describe(result.Error));
            }
            PublishShopNotification("sell", Loc.T("Notify_SkinSold"), name);
        });
    }

    /// <summary>Puts the standalone skin editor where the player last left it (kept reachable on
    /// the current desktop) and remembers its position when it closes.</summary>
    private void RestoreStandaloneSkinBounds()
    {
        if (App.Settings.SkinEditorLeft is { } left && App.Settings.SkinEditorTop is { } top)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            (Left, Top) = SkinWindowDrag.KeepReachable(left, top, Width, VirtualDesktop());
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        Closed += (_, _) => SaveStandaloneSkinBounds();
    }

    private void SaveStandaloneSkinBounds()
    {
        if (double.IsNaN(Left) || double.IsNaN(Top)) return;
        App.Settings.SkinEditorLeft = Left;
        App.Settings.SkinEditorTop = Top;
        App.SaveSettings();
    }

    private static Rect VirtualDesktop() => new(
        SystemParameters.VirtualScreenLeft,
        SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth,
        SystemParameters.VirtualScreenHeight);
}
