/*
 * Lays out the map-board columns and fills the sidebar cards: the server-limits board, the
 * prime-goal list, and the mutations and effects lists. ApplyMapBoardLayout picks which right-hand
 * panel is shown from the current tab, the skin-editor flag and the server's hidden flag. It also
 * stores the computed layout, which RenderServerLimits needs before it will draw anything.
 * RenderServerLimits compares a signature of everything visible and rebuilds the board only when
 * that signature changes, restoring the scroll position afterwards. Prime goals come from a
 * resolver fed by live player state, dashboard JSON and a fallback. Mutations and effects come
 * from the selected stored dino on the storage tab, and otherwise from live state and dashboard
 * JSON.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Alvefen.Contracts;
using Alvefen.Overlay.Utils;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    private void ApplyMapBoardLayout()
    {
        // On shop, quests and groups, and on map when the server explicitly hides the panel, the
        // whole right side collapses and the center column takes all the width. Clearing the
        // layout and signature makes RenderServerLimits return early and forces a full rebuild
        // when the board comes back.
        if (!_standaloneSkinEditor && (_tab is "shop" or "quests" or "groups" || (_tab == "map" && ServerLimitsPanelHidden)))
        {
            ServerLimitsPanel.Visibility = Visibility.Collapsed;
            _serverLimitsPanelLayout = null;
            _serverLimitsBoardSignature = null;
            CenterCol.Width = new GridLength(1, GridUnitType.Star);
            RightCol.Width = new GridLength(0);
            RightPanel.Visibility = Visibility.Collapsed;
            RightToggle.Visibility = Visibility.Collapsed;
            // Outside the map tab the toggle column keeps its width reserved even though the
            // toggle itself is collapsed.
            RightToggleCol.Width = new GridLength(_tab == "map" ? 0 : Shell.ToggleWidth);
            return;
        }

        if (!_standaloneSkinEditor) RightToggle.Visibility = Visibility.Visible;
        // The skin editor and every tab other than map use the general RightPanel. Hidden, rather
        // than Collapsed, keeps that panel's space in the layout when the user has toggled it off.
        if (_standaloneSkinEditor || _tab != "map")
        {
            if (!_standaloneSkinEditor) RightToggleCol.Width = new GridLength(Shell.ToggleWidth);
            ServerLimitsPanel.Visibility = Visibility.Collapsed;
            _serverLimitsPanelLayout = null;
            _serverLimitsBoardSignature = null;
            if (!_standaloneSkinEditor) RightPanel.Visibility = _rightVisible ? Visibility.Visible : Visibility.Hidden;
            return;
        }
        // Before the first layout pass ActualWidth is 0, so the declared Width is used to size the
        // board.
        var layout = Alvefen.Overlay.Services.ServerLimitsPanelLayout.ForWindow(ActualWidth > 0 ? ActualWidth : Width, Shell.LeftChrome, Shell.MapBoardMinWidth);
        CenterCol.Width = new GridLength(1, GridUnitType.Star);
        // On the map the toggle column is a fixed 24 wide rather than Shell.ToggleWidth.
        RightToggleCol.Width = new GridLength(24);
        RightCol.Width = new GridLength(_rightVisible ? layout.Width : 0);
        RightPanel.Visibility = Visibility.Collapsed;
        ServerLimitsPanel.Visibility = _rightVisible ? Visibility.Visible : Visibility.Collapsed;
        // The board is redrawn here only when the layout changes. Data refreshes must call
        // RenderServerLimits themselves.
        bool layoutChanged = _serverLimitsPanelLayout != layout;
        _serverLimitsPanelLayout = layout;
        if (layoutChanged) RenderServerLimits();
    }

    /// <summary>
    /// The community sidebars consist only of the server-limits board.
    /// </summary>
    private void RenderCommunitySidebars() => RenderServerLimits();

    // null == the server did not declare a hidden state (older API, or fetch failed) -> default
    // visible, preserving the prior "unknown -> show" contract. Only an EXPLICIT PanelHidden=true
    // is honoured.
    private bool ServerLimitsPanelHidden => _serverLimits?.PanelHidden == true;

    private void RenderServerLimits()
    {
        // Draws only on the map tab and only after ApplyMapBoardLayout has stored a layout.
        if (_tab != "map" || _serverLimitsPanelLayout is not { } layout) return;
        var limits = _serverLimits;
        var snapshotSpecies = _currentPlayer.Current.Dino?.Species;
        var model = new ServerLimitsBoard.Input(limits, snapshotSpecies, App.Branding.ServerDisplayName, _serverLimitsFetching, _serverLimitsFailed, DateTimeOffset.UtcNow, layout);
        var visibleRows = ServerLimitsView.Rows(limits, snapshotSpecies);
        // The signature joins every visible row field with the state text, layout, players online
        // and group-limit availability. If any of these changes, the board is rebuilt.
        var observableSignature = string.Join("|", visibleRows.Select(static row => $"{row.Species}={row.PopulationText}:{row.IsOwn}:{row.Band}:{row.StatusLabel}:{row.Segments}:{row.GroupText}"))
            + $"#{ServerLimitsView.StateText(limits, model.Refreshing, model.LastRefreshFailed, model.Now)}#{layout}#{limits?.PlayersOnline}#{limits?.GroupLimitsAvailable}";
        // The null-child check makes sure the board is built the first time, even when the stored
        // signature already matches.
        if (observableSignature == _serverLimitsBoardSignature && ServerLimitsPanel.Child is not null) return;
        _serverLimitsBoardSignature = observableSignature;
        OverlayRuntimeLog.Live("SERVERLIMITS", $"overlaySpecies={limits?.Species.Count.ToString() ?? "-"} renderedSpecies={visibleRows.Count} populationAvailable={limits?.PopulationAvailable.ToString() ?? "-"} currentSpecies={snapshotSpecies ?? "-"} ownMarked={visibleRows.Count(static row => row.IsOwn)}");
        // The vertical scroll offset is read from the first ScrollViewer in the old board. It is
        // reapplied on the new board's Loaded event, because that ScrollViewer only exists once
        // the board is in the visual tree.
        double restoreOffset = 0;
        var existing = ServerLimitsPanel.Child;
        if (existing is not null)
        {
            restoreOffset = VisualDescendants<ScrollViewer>(existing).FirstOrDefault()?.VerticalOffset ?? 0;
        }
        var board = ServerLimitsBoard.Build(model);
        ServerLimitsPanel.Child = board;
        if (restoreOffset > 0) board.Loaded += (_, _) => VisualDescendants<ScrollViewer>(board).FirstOrDefault()?.ScrollToVerticalOffset(restoreOffset);
    }

    /// <summary>
    /// Classifies names case-insensitively after trimming. Null becomes an empty string, and any
    /// name not listed here, including empty, is reported as herbivore.
    /// </summary>
    private static string PopulationDietGroup(string species)
    {
        var value = species?.Trim() ?? "";
        if (value.Equals("Beipiaosaurus", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Gallimimus", StringComparison.OrdinalIgnoreCase)) return "omnivore";
        if (value.Equals("Allosaurus", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Austroraptor", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Baryonyx", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Carnotaurus", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Ceratosaurus", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Deinosuchus", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Dilophosaurus", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Herrerasaurus", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Omniraptor", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Pteranodon", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Troodon", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("Tyrannosaurus", StringComparison.OrdinalIgnoreCase)) return "carnivore";
        return "herbivore";
    }

    /// <summary>
    /// Builds a three-column row: an icon, the name (ellipsis-trimmed), and an auto-width value
    /// plate. The large flag scales sizes, for example a row height of 46 instead of 34. A species
    /// without an image gets a bordered badge with a letter instead.
    /// </summary>
    private FrameworkElement CommunitySpeciesRow(string species, string value, string valueColor, bool large = false)
    {
        var row = new Grid { Height = large ? 46 : 34, Margin = new Thickness(0, 0, 0, large ? 5 : 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(large ? 48 : 35) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var image = DinoImage(species);
        FrameworkElement imageHost = image is null
            ? new Border { Width = large ? 38 : 27, Height = large ? 38 : 27, CornerRadius = new CornerRadius(large ? 11 : 8), Background = Brush("#102D36"), BorderBrush = Brush("#247785"), BorderThickness = new Thickness(1), Child = new TextBlock { Text = "D", Foreground = Brush("#50F6FF"), FontSize = large ? 14 : 12, FontWeight = FontWeights.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } }
            : new Image { Source = image, Width = large ? 40 : 29, Height = large ? 40 : 29, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(imageHost);
        var name = new TextBlock { Text = species, Foreground = Brush("#DDF8FF"), FontSize = large ? 13 : 11, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        var plate = new Border { Background = Brush("#10252C"), BorderBrush = Brush("#285F6C"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(large ? 10 : 8), Padding = new Thickness(large ? 9 : 7, large ? 5 : 3, large ? 9 : 7, large ? 5 : 3), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = value, Foreground = Brush(valueColor), FontSize = large ? 12 : 10, FontWeight = FontWeights.Black } };
        Grid.SetColumn(plate, 2);
        row.Children.Add(plate);
        return row;
    }

    /// <summary>Absolute-URL normalization: full URLs pass through, protocol-relative "//" gets https:,
    /// leading-"/" paths are relative to the API base, and a bare avatar hash becomes a Discord CDN URL.</summary>
    private string ResolveAvatarUrl(string raw)
    {
        // raw is trimmed before any checks, so it must not be null. The "http" prefix test also
        // accepts https URLs.
        raw = raw.Trim();
        if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return raw;
        if (raw.StartsWith("//")) return "https:" + raw;
        // A trailing slash on the API base is trimmed, so joining it with the leading-slash path
        // yields a single slash.
        if (raw.StartsWith("/")) return App.ApiBaseUrl.TrimEnd('/') + raw;
        var discord = App.Settings.DiscordUserId;
        // A bare value is treated as an avatar hash only when a Discord user id is configured and
        // the value has at least 8 characters. Otherwise it is returned unchanged.
        if (!string.IsNullOrWhiteSpace(discord) && raw.Length >= 8) return $"https://cdn.discordapp.com/avatars/{discord}/{raw}.png?size=128";
        return raw;
    }

    /// <summary>
    /// Rebuilds the circular avatar clip from the image's laid-out size, falling back to
    /// Width/Height before layout.
    /// </summary>
    private void UpdateAvatarClip()
    {
        var w = AvatarImage.ActualWidth > 0 ? AvatarImage.ActualWidth : AvatarImage.Width;
        var h = AvatarImage.ActualHeight > 0 ? AvatarImage.ActualHeight : AvatarImage.Height;
        // With no laid-out size and no explicit size, the previous clip is left in place.
        if (w <= 0 || h <= 0) return;
        AvatarImage.Clip = new EllipseGeometry(new Point(w / 2, h / 2), w / 2, h / 2);
    }

    private void RenderPrime()
    {
        PrimeList.Children.Clear();
        var goals = ResolvePrimeGoals();
        // The completed count prefers the declared Completed value over the count of done flags.
        // The total prefers the declared Total, otherwise the larger of 10 and the row count. For
        // example, 4 rows with no declared total gives a total of 10.
        var progress = Alvefen.Overlay.Utils.PrimeProgress.Format(goals.Completed ?? goals.DoneFlags, goals.Total ?? Math.Max(10, goals.Rows.Count));
        PrimeCountText.Text = progress.Text;
        // The tooltip appears only when the declared count and the per-goal flags disagree.
        PrimeCountText.ToolTip = goals.CountMismatch ? Alvefen.Overlay.Services.Loc.F("Prime_CountMismatch", goals.DoneFlags) : null;
        PrimeBar.Maximum = progress.Total;
        PrimeBar.Value = progress.Completed;
        // At most 12 goals are listed, numbered from 1.
        for (var i = 0; i < Math.Min(12, goals.Rows.Count); i++)
            PrimeList.Children.Add(PrimeGoalLine(goals.Rows[i], $"{i + 1}. ", 12, wrap: true));
        // When the source carries no per-goal done state, an italic hint is appended after the
        // list.
        if (!goals.HasPerGoalState)
            PrimeList.Children.Add(PrimeNoStateHint(11));
    }

    private PrimeGoals ResolvePrimeGoals()
    {
        // The dashboard is probed at each listed path and the first node found is used.
        var primeNode = JsonFx.FirstNode(_dashboard, "prime", "primeProgress", "tasks.prime", "player.prime", "player.primeProgress", "player.tasks.prime", "account.prime", "account.primeProgress", "progress.prime", "quests.prime", "missions.prime");
        // The scalars are read from the prime node first, then from top-level dashboard keys, and
        // stay null when neither path has a number.
        double? scalarCompleted = ReadOptionalNumber(JsonFx.FirstNode(primeNode, "completed", "done", "finished", "current", "progressDone")) ?? ReadOptionalNumber(JsonFx.FirstNode(_dashboard, "primeCompleted", "player.primeCompleted"));
        double? scalarTotal = ReadOptionalNumber(JsonFx.FirstNode(primeNode, "total", "max", "count", "progressTotal")) ?? ReadOptionalNumber(JsonFx.FirstNode(_dashboard, "primeTotal", "player.primeTotal"));
        // Live prime data is passed only when the player snapshot actually holds a value.
        var livePrime = _currentPlayer.Current.Prime is { HasValue: true } prime ? prime.Value : null;
        var goals = Alvefen.Overlay.Utils.PrimeGoalsResolver.Resolve(livePrime, primeNode, scalarCompleted, scalarTotal, _primeFallback);
        Alvefen.Overlay.Services.OverlayRuntimeLog.Live("prime-goals", $"source={goals.Source} count={goals.Completed}/{goals.Total} flags={goals.DoneFlags}/{goals.Rows.Count}" + (goals.CountMismatch ? " MISMATCH(count!=flags)" : ""));
        return goals;
    }

    // Single-goal line shared by every caller: same wording, same colors, same marker spacing.
    internal static TextBlock PrimeGoalLine(Alvefen.Contracts.PrimeGoalRow row, string prefix, double fontSize, bool wrap, int maxLines = 0)
    {
        var (marker, markerColor, labelColor, bold) = Alvefen.Overlay.Utils.PrimeGoalsResolver.Style(row.Done);
        var displayText = Alvefen.Overlay.Utils.PrimeGoalText.Display(row.Label);
        // When display wording differs from the raw label, the tooltip shows both, display text
        // first.
        var line = new TextBlock { FontSize = fontSize, Margin = new Thickness(0, 2, 0, 2), ToolTip = displayText == row.Label ? row.Label : displayText + "\n" + row.Label };
        if (wrap)
        {
            line.TextWrapping = TextWrapping.Wrap;
        }
        else
        {
            line.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        if (wrap && maxLines > 0)
        {
            // Clamp the wrapped text to at most maxLines lines.
            line.LineHeight = Math.Ceiling(fontSize * 1.34);
            line.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            line.MaxHeight = line.LineHeight * maxLines + 1;
            line.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        // The marker and the label are separate runs so each can take its own color from the
        // done-state style.
        line.Inlines.Add(new Run(marker + " ") { Foreground = WidgetVisuals.Brush(markerColor), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
        line.Inlines.Add(new Run(prefix + displayText) { Foreground = WidgetVisuals.Brush(labelColor) });
        return line;
    }

    private static TextBlock PrimeNoStateHint(double fontSize) => new()
    {
        Text = Alvefen.Overlay.Services.Loc.T("Prime_NoGoalState"),
        FontSize = fontSize,
        FontStyle = FontStyles.Italic,
        TextWrapping = TextWrapping.Wrap,
        Foreground = WidgetVisuals.Brush("#7896A3"),
        Margin = new Thickness(0, 6, 0, 0)
    };

    // The storage tab shows the selected stored dino's mutations; otherwise mutations come from the
    // live player state and effects from the current dino and the dashboard.
    private void RenderMutationsAndEffects()
    {
        MutationList.Children.Clear();
        EffectsList.Children.Clear();
        // The header is reset first so a count from an earlier render never lingers.
        MutHeader.Text = Loc.T("Side_Mutations");
        if (_tab == "storage")
        {
            // Entries whose status or state is deleted or sold, compared case-insensitively, are
            // dropped. Entries with neither key read as an empty string and are kept.
            var rows = StorageItems(_dashboard, _storage).Where(x => !JsonFx.FirstString(x, "", "status", "state").Equals("deleted", StringComparison.OrdinalIgnoreCase))
                .Where(x => !JsonFx.FirstString(x, "", "status", "state").Equals("sold", StringComparison.OrdinalIgnoreCase)).ToList();
            // If the remembered selection is no longer present, the first remaining entry is shown
            // instead.
            var selected = rows.FirstOrDefault(x => string.Equals(StorageItemKey(x), _selectedStorageId, StringComparison.OrdinalIgnoreCase))
                ?? rows.FirstOrDefault();
            if (selected is null)
            {
                MutationList.Children.Add(Muted(Loc.T("Ov_Garage_NoDinoSelected")));
            }
            else
            {
                // The adapter adds the mutation rows to the list itself and returns how many it
                // added, and that number goes into the header.
                var mutationCount = AlvefenGarageAdapter.RenderMutations(selected, MutationList, m => Plain("• " + m, 13));
                MutHeader.Text = $"{Loc.T("Side_Mutations")} ({mutationCount})";
                if (mutationCount == 0)
                {
                    MutationList.Children.Add(Muted(Loc.T("Side_NoMutations")));
                }
            }
            // Effects are never listed for stored dinos. The nutrients and voice sidebars are
            // still refreshed on this early-return path, just as on the live path below.
            EffectsList.Children.Add(Muted(Loc.T("Side_NoEffects")));
            RenderNutrientsSidebar();
            RenderVoiceOnlineSidebar();
            return;
        }
        var dino = CurrentDino();
        var live = LiveMutationPresentation.From(_currentPlayer.Current);
        // A null Count means the presentation carries a message instead of groups, so the log and
        // the header omit the number.
        OverlayRuntimeLog.Live("UI STATE mutations", live.Count is { } count ? $"count={count} groups={string.Join(",", live.Groups.Select(g => $"{g.Label}:{g.Names.Count}"))}" : "message=" + live.Message);
        MutHeader.Text = live.Count is { } totalCount ? $"{Loc.T("Side_Mutations")} ({totalCount})" : Loc.T("Side_Mutations");
        live.Render(MutationList, label => new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brush("#7896A3"), Margin = new Thickness(0, 7, 0, 3) }, name => Plain("• " + name, 13), message => Muted(message));
        var effects = ActiveEffectLabels(dino, _dashboard);
        if (effects.Count == 0)
        {
            EffectsList.Children.Add(Muted(Loc.T("Side_NoEffects")));
        }
        else
        {
            // At most 8 effects are shown.
            foreach (var e in effects.Take(8))
            {
                EffectsList.Children.Add(Plain(e, 13));
            }
        }
        RenderNutrientsSidebar();
        RenderVoiceOnlineSidebar();
    }

    /// <summary>
    /// Null roots are skipped. For each root, every listed path contributes labels from
    /// CleanLabels, plus the keys of an object whose values count as active. Separate boolean flags
    /// such as isBleeding are also checked directly.
    /// </summary>
    private List<string> ActiveEffectLabels(params JsonNode?[] roots)
    {
        var result = new List<string>();
        string[] paths = { "effects", "activeEffects", "statusEffects", "buffs", "debuffs", "token.effects", "payload.effects", "vitals.effects" };
        foreach (var root in roots.Where(x => x is not null))
        {
            foreach (var p in paths)
            {
                var node = JsonFx.Get(root, p);
                result.AddRange(CleanLabels(node));
                if (node is JsonObject obj)
                {
                    foreach (var prop in obj)
                    {
                        if (EffectValueIsActive(prop.Value))
                        {
                            result.Add(FriendlyEffectName(prop.Key));
                        }
                    }
                }
            }
            foreach (var k in new[] { "isBleeding", "bleeding", "isSick", "isVomiting", "isPoisoned", "isVenomed", "isFractured", "headFractured", "bodyFractured", "legsFractured" })
            {
                if (EffectValueIsActive(JsonFx.Get(root, k)))
                {
                    result.Add(FriendlyEffectName(k));
                }
            }
        }
        // Blank labels are dropped and duplicates removed case-insensitively in order of first
        // appearance. An effect reported by both the dino and the dashboard therefore appears
        // once.
        return result.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
