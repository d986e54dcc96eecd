/*
 * Drives the notification center panel: opening and closing it, tab labels, marking entries read
 * or dismissed, and publishing the filtered view model. Every change to the entry list goes
 * through MutateNotifications, with either a NotificationCenter operation or a local callback.
 * PublishNotifications builds the shown view model from the current level filter. Two helpers sit
 * alongside: a quest group toggle that restores focus after re-rendering, and a wrapper that
 * disables a button while its async action runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Alvefen.Contracts;
using Alvefen.Overlay.Dino3D;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Live;
using Alvefen.Overlay.Services.PlayerWeb;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------------
    // Notification Center — panel, tabs, rendering, read/dismiss handlers.
    // ------------------------------------------------------------------

    /// <summary>Toggle the panel; opening it clears all unread markers.</summary>
    private void ToggleNotificationsPanel(object? sender, RoutedEventArgs e)
    {
        // Any visibility other than Visible, whether Collapsed or Hidden, counts as closed, so the
        // click opens the panel.
        var opening = NotificationPanelScrim.Visibility != Visibility.Visible;
        SetNotificationPanelOpen(opening);
        if (opening)
        {
            MutateNotifications(NotificationCenter.MarkAllRead);
        }
    }

    private TextBlock NotificationTabLabel(string target, string label)
    {
        var block = new TextBlock
        {
            Text = label,
            FontSize = 12
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "NxTextSecondary");
        AutomationProperties.SetAutomationId(block, $"NotificationTab_{target}");
        // Labels are registered by target, so building a second label for the same target replaces
        // the earlier entry.
        _notificationTabLabels[target] = block;
        return block;
    }

    /// <summary>Marks the entry read, then opens the tab (or the support panel) it points at.</summary>
    private void OpenNotificationTarget(NotificationEntry entry, string target)
    {
        // The entry is marked read even when its target is unavailable. In that case the panel
        // stays open and nothing else happens.
        MutateNotifications(list => MarkNotificationRead(list, entry));
        if (!NotificationTargetAvailable(target))
        {
            return;
        }
        SetNotificationPanelOpen(false);
        if (target == "support")
        {
            SetSupportPanelOpen(true);
            return;
        }
        SetTab(target);
    }

    private void DismissNotification(NotificationEntry entry)
    {
        MutateNotifications(list => NotificationCenter.Dismiss(list, entry.Key));
    }

    private static void MarkNotificationRead(List<NotificationEntry> list, NotificationEntry entry)
    {
        // Matching is by Key rather than by reference, so an entry from an older snapshot still
        // marks the live list's copy. With no match the call does nothing.
        var match = list.FirstOrDefault(e => e.Key == entry.Key);
        if (match is not null)
        {
            match.Read = true;
        }
    }

    /// <summary>Current filter + snapshot composed in ONE call.</summary>
    private void PublishNotifications()
    {
        // The dismiss policy is applied to the current entries first, then the level filter and
        // level order are combined with them into the static LastViewModel.
        var snapshot = ApplyOverlayDismissPolicy(_notificationCenter.Notifications);
        NotificationCenter.LastViewModel = NotificationCenter.ViewModel(
            _notificationLevelFilter,
            snapshot,
            NotificationLevelOrder);
    }

    // ── quest groups ──
    private void ToggleQuestGroup(string period)
    {
        // Remove returns false when the period was absent, so the pair toggles it: a collapsed
        // group expands and an expanded one collapses.
        if (!_questGroupsCollapsed.Remove(period))
        {
            _questGroupsCollapsed.Add(period);
        }
        RenderQuestsTab();
        if (_questsRoot is not Panel root)
        {
            return;
        }
        // After re-rendering, focus goes back to the toggled group's header: the Button that is
        // the first child of a group StackPanel and whose automation id is QuestGroup_ plus the
        // period. If none is found, nothing gets focus.
        root.Children.OfType<StackPanel>()
            .Select(group => group.Children.Count > 0 ? group.Children[0] : null)
            .OfType<Button>()
            .FirstOrDefault(button => AutomationProperties.GetAutomationId(button) == "QuestGroup_" + period)
            ?.Focus();
    }

    /// <summary>Disables the button while its action runs.</summary>
    private static void DisableWhileRunning(Button button, Func<Task> action)
    {
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try
            {
                await action();
            }
            finally
            {
                // Runs whether the action finishes or throws, so the button is never left
                // disabled.
                button.IsEnabled = true;
            }
        };
    }
}
