/*
 * Builds the notification center panel and its header, settings, status line and cards as WPF
 * elements in code, and renders the nutrients sidebar values. InitializeNotificationCenter ties
 * the panel to window moves, resizes, hiding, minimizing, closing and language changes.
 * RenderNotificationCenter rebuilds the whole panel from the current scope's entry list each time
 * it runs, so every card handler captures the entry it was built from. Every change to entries
 * (mark read, mark all read, dismiss, open) goes through MutateNotifications, which saves
 * settings, updates the bell and re-renders the panel when it is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Services;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Cursors = System.Windows.Input.Cursors;
using GridLength = System.Windows.GridLength;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using FontFamily = System.Windows.Media.FontFamily;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    private void InitializeNotificationCenter()
    {
        // In standalone skin-editor mode only the bell is refreshed; none of the window or
        // language handlers below are attached.
        if (_standaloneSkinEditor)
        {
            UpdateNotificationBell();
            return;
        }

        // The panel follows the window and closes when it hides or minimizes.
        LocationChanged += (_, _) => { if (_notifyPanelOpen) PlaceNotificationPanel(); };
        SizeChanged += (_, _) => { if (_notifyPanelOpen) PlaceNotificationPanel(); };
        IsVisibleChanged += (_, _) => { if (!IsVisible && _notifyPanelOpen) SetNotificationPanelOpen(false); };
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized && _notifyPanelOpen) SetNotificationPanelOpen(false); };
        // Window teardown closes the standalone popup explicitly.
        Closed += (_, _) => NotificationCenterPopup.IsOpen = false;
        // The language event may be raised off the UI thread, so Dispatcher.Invoke runs the bell
        // update and any re-render on the window's dispatcher thread.
        Loc.LanguageChanged += () => Dispatcher.Invoke(() =>
        {
            UpdateNotificationBell();
            if (_notifyPanelOpen) RenderNotificationCenter();
        });
        UpdateNotificationBell();
    }

    /// <summary>
    /// Builds a fresh StackPanel each call and swaps it in as the panel's child, so the settings
    /// toggle, read state and language all show after one call.
    /// </summary>
    private void RenderNotificationCenter()
    {
        var stack = new StackPanel();
        stack.Children.Add(NotificationHeader());
        if (_notifySettingsOpen) stack.Children.Add(NotificationSettings());
        var state = NotificationStateLine();
        if (state != null) stack.Children.Add(state);

        // A null list (no scope yet) becomes an empty group array, so the loop below adds nothing
        // and only a hint shows.
        var entries = NotificationList(false);
        var groups = entries == null
            ? Array.Empty<(NotificationCenter.Group, IReadOnlyList<NotificationEntry>)>()
            : NotificationCenter.Grouped(entries, DateTimeOffset.UtcNow);
        var listStack = new StackPanel();
        // A missing scope shows the loading hint; with a scope but no groups it shows the empty
        // hint instead.
        if (CurrentNotificationScope() == null) listStack.Children.Add(NotifyHint(Loc.T("Notify_Loading")));
        else if (groups.Count == 0) listStack.Children.Add(NotifyHint(Loc.T("Notify_Empty")));
        foreach (var group in groups)
        {
            // Each group gets an upper-cased caption: New, Today, or Older for any other group
            // value.
            listStack.Children.Add(new TextBlock
            {
                Text = Loc.T(group.Item1 == NotificationCenter.Group.New ? "Notify_GroupNew"
                    : group.Item1 == NotificationCenter.Group.Today ? "Notify_GroupToday" : "Notify_GroupOlder").ToUpperInvariant(),
                Style = Nx("NxCaptionStyle"),
                Margin = new Thickness(2, 10, 0, 4)
            });
            foreach (var entry in group.Item2) listStack.Children.Add(NotificationCard(entry));
        }
        // The list scrolls vertically inside a fixed maximum height while the header, settings and
        // status line stay above it.
        var scroll = new ScrollViewer
        {
            Content = listStack,
            MaxHeight = MapCardMinHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        stack.Children.Add(scroll);
        NotificationCenterPanel.Child = stack;
    }

    private UIElement NotificationHeader()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = Loc.T("Notify_Title"), Style = Nx("NxSectionTitleStyle"), VerticalAlignment = VerticalAlignment.Center });
        var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The unread count is computed from the same list the cards use; a null list counts as 0,
        // which disables Mark all read.
        var unread = NotificationList(false) is { } u ? NotificationCenter.UnreadCount(u) : 0;
        var markAll = new System.Windows.Controls.Button
        {
            Content = Loc.T("Notify_MarkAllRead"),
            Style = Nx("NxGhostButtonStyle"),
            FontSize = PlayerMapLabelSize,
            Height = 26,
            Padding = new Thickness(8, 0, 8, 0),
            IsEnabled = unread > 0
        };
        markAll.Click += (_, _) => MutateNotifications(NotificationCenter.MarkAllRead);
        right.Children.Add(markAll);
        var settings = NotifyIconButton("\uE713", Loc.T("Notify_Settings"));
        // The settings gear only flips the flag and re-renders; nothing is saved until a switch
        // inside is clicked.
        settings.Click += (_, _) => { _notifySettingsOpen = !_notifySettingsOpen; RenderNotificationCenter(); };
        right.Children.Add(settings);
        var close = NotifyIconButton("\uE8BB", Loc.T("Notify_Close"));
        close.Click += (_, _) => SetNotificationPanelOpen(false);
        right.Children.Add(close);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    private UIElement NotificationStateLine()
    {
        // Offline wins when the connection flag is explicitly false or an offline time is set.
        // Otherwise, with the gate active, an error line shows only if message loading is
        // explicitly false, and a null key means no line at all. With the gate inactive the
        // waiting line shows. Example: connected, gate active, messages flag null gives null, so
        // nothing is added.
        string key = _overlayConnected == false || _offlineSince != null
            ? "Notify_StateOffline"
            // Degraded only where it is true.
            : IsGateActive ? (_notifyMessagesOk == false ? "Notify_StateError" : null) : "Notify_StateWaiting";
        if (key is null) return null;
        var line = new Border
        {
            Margin = new Thickness(0, 2, 0, 4),
            Padding = new Thickness(8, 5, 8, 5),
            CornerRadius = new CornerRadius(6),
            Background = NxBrush("NxWarningSoft")
        };
        line.Child = new TextBlock { Text = Loc.T(key), FontSize = 11.5, Foreground = NxBrush("NxWarning"), TextWrapping = TextWrapping.Wrap };
        return line;
    }

    private UIElement NotificationCard(NotificationEntry entry)
    {
        // Severity is compared to the exact string "warning"; any other value, including different
        // casing, renders as a normal card.
        var warn = entry.Severity == "warning";
        // Unread warnings get a 3-pixel left border in the warning color; read cards and other
        // severities keep a 1-pixel subtle border.
        var root = new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(10, 8, 6, 8),
            CornerRadius = new CornerRadius(8),
            Background = NxBrush(entry.Read ? "NxCardBackground" : "NxSurfaceRaised"),
            BorderThickness = new Thickness(warn && !entry.Read ? 3 : 1, 1, 1, 1),
            BorderBrush = warn && !entry.Read ? NxBrush("NxWarning") : NxBrush("NxBorderSubtle")
        };
        // The title becomes the card's automation name so screen readers announce it rather than
        // the nested text blocks.
        AutomationProperties.SetName(root, entry.Title);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var body = new StackPanel();
        var meta = new TextBlock { FontSize = 10.5, Foreground = NxBrush("NxTextMuted") };
        meta.Inlines.Add(CategoryLabel(entry.Category).ToUpperInvariant());
        meta.Inlines.Add(" · " + NotificationCenter.When(entry.At, DateTimeOffset.UtcNow, Loc.T));
        // The unread dot uses the warning color for warnings and the accent color otherwise.
        if (!entry.Read)
        {
            var dot = new Run("  ●") { Foreground = warn ? NxBrush("NxWarning") : NxBrush("NxAccent") };
            meta.Inlines.Add(dot);
        }
        body.Children.Add(meta);
        body.Children.Add(new TextBlock
        {
            Text = entry.Title,
            FontSize = 13,
            FontWeight = entry.Read ? FontWeights.Normal : FontWeights.SemiBold,
            Foreground = NxBrush("NxTextPrimary"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        });
        if (!string.IsNullOrWhiteSpace(entry.Body))
        {
            body.Children.Add(new TextBlock
            {
                Text = entry.Body,
                FontSize = 12,
                Foreground = NxBrush("NxTextSecondary"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0)
        };
        if (!entry.Read)
        {
            var markRead = new System.Windows.Controls.Button
            {
                Content = Loc.T("Notify_MarkRead"),
                Style = Nx("NxGhostButtonStyle"),
                FontSize = PlayerMapLabelSize,
                Height = 24,
                Padding = new Thickness(6, 0, 6, 0)
            };
            // The entry is looked up by Key in the list fetched at click time rather than using
            // the captured object; if it is gone, nothing is marked but settings are still saved.
            markRead.Click += (_, _) => MutateNotifications(list =>
            {
                var current = list.FirstOrDefault(e => e.Key == entry.Key);
                if (current != null) current.Read = true;
            });
            actions.Children.Add(markRead);
        }
        // Open is offered only for a target that is available when the card is built.
        if (entry.Target is { } target && NotificationTargetAvailable(target))
        {
            var open = new System.Windows.Controls.Button
            {
                Content = Loc.T("Notify_Open"),
                Style = Nx("NxGhostButtonStyle"),
                FontSize = PlayerMapLabelSize,
                Height = 24,
                Padding = new Thickness(6, 0, 6, 0)
            };
            open.Click += (_, _) =>
            {
                // Open = acknowledged.
                MutateNotifications(list =>
                {
                    var current = list.FirstOrDefault(e => e.Key == entry.Key);
                    if (current != null) current.Read = true;
                });
                if (!NotificationTargetAvailable(target)) return; // re-checked after the change
                SetNotificationPanelOpen(false);
                // The "support" target opens the support panel; every other available target is
                // passed to SetTab.
                if (target == "support") SetSupportPanelOpen(true);
                else SetTab(target);
            };
            actions.Children.Add(open);
        }
        if (actions.Children.Count > 0) body.Children.Add(actions);
        grid.Children.Add(body);
        var dismiss = NotifyIconButton("\uE8BB", Loc.T("Notify_Dismiss"));
        dismiss.VerticalAlignment = VerticalAlignment.Top;
        // Dismiss is delegated to NotificationCenter.Dismiss by key, then saved and re-rendered
        // like any other change.
        dismiss.Click += (_, _) => MutateNotifications(list => NotificationCenter.Dismiss(list, entry.Key));
        Grid.SetColumn(dismiss, 1);
        grid.Children.Add(dismiss);
        root.Child = grid;
        return root;
    }

    private UIElement NotificationSettings()
    {
        var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 6) };
        var card = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(8),
            Background = NxBrush("NxCardBackground"),
            BorderBrush = NxBrush("NxBorderSubtle"),
            BorderThickness = new Thickness(1)
        };
        card.Child = stack;
        // The toast and quiet-mode switches write straight to App.Settings; NotifySwitch saves
        // after each click.
        stack.Children.Add(NotifySwitch(Loc.T("Notify_SettingToasts"), App.Settings.NotificationToastsEnabled, v => App.Settings.NotificationToastsEnabled = v));
        stack.Children.Add(NotifySwitch(Loc.T("Notify_SettingQuiet"), App.Settings.NotificationQuietMode, v => App.Settings.NotificationQuietMode = v));
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("Notify_SettingCategories").ToUpperInvariant(),
            Style = Nx("NxCaptionStyle"),
            Margin = new Thickness(0, 8, 0, 2)
        });
        foreach (var source in NotificationCenter.Sources)
        {
            // Unavailable sources show as disabled text with no switch, so their category setting
            // cannot be changed here.
            if (!source.Available)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = Loc.T(source.LabelKey) + " – " + Loc.T("Notify_NotAvailable"),
                    FontSize = 12,
                    Foreground = NxBrush("NxTextDisabled"),
                    Margin = new Thickness(0, 4, 0, 4)
                });
                continue;
            }
            var category = source.Category;
            stack.Children.Add(NotifySwitch(Loc.T(source.LabelKey), NotificationCategoryEnabled(category), v =>
            {
                // The disabled list is created on first use. Removing before a conditional add
                // keeps at most one copy: turning a category off twice still stores it once, and
                // turning it on only removes it.
                var disabled = App.Settings.NotificationDisabledCategories ??= new List<string>();
                disabled.Remove(category);
                if (!v) disabled.Add(category);
            }));
        }
        return card;
    }

    private System.Windows.Controls.CheckBox NotifySwitch(string label, bool value, Action<bool> apply)
    {
        var box = new System.Windows.Controls.CheckBox
        {
            Content = label,
            IsChecked = value,
            Style = Nx("NxSwitchRowStyle"),
            FontSize = 12
        };
        // Click rather than Checked is handled, so the initial IsChecked assignment does not
        // trigger a save.
        box.Click += (_, _) =>
        {
            apply(box.IsChecked == true);
            App.SaveSettings();
        };
        return box;
    }

    /// <summary>
    /// Glyph buttons get the tooltip text as their automation name as well, since their visible
    /// content is only an icon character.
    /// </summary>
    private System.Windows.Controls.Button NotifyIconButton(string glyph, string tip)
    {
        var button = new System.Windows.Controls.Button
        {
            Style = Nx("NxIconButtonStyle"),
            ToolTip = tip,
            Width = 26,
            Height = 26,
            Margin = new Thickness(2, 0, 0, 0),
            Content = new TextBlock { Text = glyph, FontFamily = (FontFamily)FindResource("Mdl2"), FontSize = PlayerMapLabelSize }
        };
        AutomationProperties.SetName(button, tip);
        return button;
    }

    private TextBlock NotifyHint(string text) => new()
    {
        Text = text,
        Style = Nx("NxSecondaryStyle"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 12, 2, 12),
        HorizontalAlignment = HorizontalAlignment.Center
    };

    // The center's one mutation path: change the current scope's list,
    // persist, refresh UI. Without a list nothing is written.
    private void MutateNotifications(Action<List<NotificationEntry>> change)
    {
        var list = NotificationList(false);
        if (list == null) return;
        change(list);
        App.SaveSettings();
        UpdateNotificationBell();
        if (_notifyPanelOpen) RenderNotificationCenter();
    }

    /// <summary>
    /// With the gate inactive every target is unavailable; otherwise a target counts only while its
    /// tab or header button is Visible, and unknown targets are never available.
    /// </summary>
    private bool NotificationTargetAvailable(string target) => IsGateActive && target switch
    {
        "storage" => StorageTab.Visibility == Visibility.Visible,
        "shop" => ShopTab.Visibility == Visibility.Visible,
        "support" => SupportHeaderButton.Visibility == Visibility.Visible,
        "groups" => GroupsTab.Visibility == Visibility.Visible,
        _ => false,
    };

    /// <summary>
    /// A category with no matching source is shown as its raw string instead of a localized label.
    /// </summary>
    private static string CategoryLabel(string category)
    {
        var source = NotificationCenter.Sources.FirstOrDefault(s => s.Category == category);
        return source == null ? category : Loc.T(source.LabelKey);
    }

    /// <summary>
    /// The value blocks are built lazily on first render; later calls reuse them.
    /// </summary>
    private void RenderNutrientsSidebar()
    {
        if (_nutrientSidebarValues == null) BuildNutrientsSidebar();
        var nutrients = LiveNutrients.ForSidebar(_currentPlayer.Current.LiveNutrition, DateTimeOffset.UtcNow);
        // When the computed value compares equal to the last one shown, the method returns without
        // touching the UI.
        if (nutrients == _nutrientSidebarShown) return;
        _nutrientSidebarShown = nutrients;
        // The array order (carb, protein, lipid) must match the order of the value blocks, since
        // they are paired by index.
        var values = new[] { nutrients.Carb, nutrients.Protein, nutrients.Lipid };
        for (int i = 0; i < _nutrientSidebarValues.Length; i++)
        {
            _nutrientSidebarValues[i].Text = values[i];
            // Values are muted when nutrition is unavailable or stale, and use primary text only
            // when both are fine.
            _nutrientSidebarValues[i].Foreground = (Brush)FindResource(nutrients.Available && !nutrients.Stale ? "NxTextPrimary" : "NxTextMuted");
        }
        NutrientsSidebarList.Opacity = nutrients.Stale ? 0.55 : 1;
        // Stale data dims the list and binds its tooltip by resource reference, so the tooltip
        // follows later resource changes; fresh data clears the tooltip.
        if (nutrients.Stale) NutrientsSidebarList.SetResourceReference(ToolTipProperty, "Dash_LastKnown");
        else NutrientsSidebarList.ClearValue(ToolTipProperty);
        // The malnutrition marker is collapsed rather than hidden, so it takes no layout space
        // when absent.
        _nutrientSidebarMalnutrition.Visibility = nutrients.Malnutrition ? Visibility.Visible : Visibility.Collapsed;
    }
}
