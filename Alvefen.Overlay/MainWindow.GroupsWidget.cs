/*
 * Renders the groups mini widget from the cached group state, the voice snapshot and settings, and
 * skips the rebuild when a signature of those inputs has not changed. It also switches the window
 * between compact and expanded layout modes, reapplying bounds, panels and the current tab. It
 * keeps notification history per user and server scope inside the settings, publishes entries
 * through NotificationCenter, and keeps the bell badge and notification popup in step. The skin
 * editor window opts out of layout switching and the bell, and it forwards its notifications to
 * its owner window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class MainWindow : Window
{
    /// <summary>
    /// Chooses what to show in order: feature off, groups still loading or failed, no current group
    /// (with an open-invite count), and otherwise a header toggle, an optional voice line for the
    /// local user and, unless collapsed, one row per member.
    /// </summary>
    private void RenderGroupsWidget(MiniWidgetWindow window)
    {
        var content = window.ContentHost;
        var voice = App.Voice?.Snapshot;
        var group = _groups?.Group;
        var collapsed = App.Settings.GroupsWidgetCollapsed;
        var available = _groups?.Rules.GroupVoiceAvailable == true;
        // The signature joins every input that changes the output, including each member's voice
        // state, the talk channel, the language and the push-to-talk key. An input left out here
        // would leave the widget stale, because unchanged signatures return early.
        var signature = IsGroupsFeatureUsable() + "#" + GroupsPresentation.Signature(_groups) + "#"
            + (_groupsError == null) + "#" + string.Join(",", group?.Members.Select(m => GroupsPresentation.VoiceOf(m, voice, available)) ?? []) + "#"
            + voice?.TalkChannel + "#" + voice?.State + "#" + collapsed
            + "#" + Loc.Language + "#" + App.Settings.GroupPushToTalkKey;
        // The child count check forces a rebuild when the content is empty, even if the signature
        // still matches.
        if (signature == _groupsWidgetSignature && content.Children.Count > 0) return;
        _groupsWidgetSignature = signature;
        content.Children.Clear();
        window.SetTitle(Loc.T("Widget_Groups"));
        if (!IsGroupsFeatureUsable())
        {
            content.Children.Add(WidgetVisuals.EmptyState(Loc.T("Ov_Groups_FeatureOff")));
            return;
        }
        if (_groups == null)
        {
            // A null _groups with an error recorded means the load failed. Without an error, the
            // load is still pending.
            content.Children.Add(WidgetVisuals.EmptyState(Loc.T(_groupsError != null ? "Ov_Groups_LoadFailed" : "Ov_Common_LoadingShort")));
            return;
        }
        if (group == null)
        {
            // Invites are counted at the current UTC time. A count of 0 shows the plain "none"
            // text, and a count of 2 shows the formatted variant with 2.
            var open = GroupsPresentation.OpenInvites(_groups, DateTimeOffset.UtcNow).Count;
            content.Children.Add(WidgetVisuals.EmptyState(open <= 0
                ? Loc.T("Ov_Groups_Widget_None")
                : Loc.F("Ov_Groups_Widget_NoneInvites", open)));
            return;
        }
        var font = (FontFamily)FindResource("NxFont");
        var iconFont = (FontFamily)FindResource("NxIconFont");
        // Three columns: the chevron and the member count size to fit, and the name takes the
        // remaining width, so only the name is trimmed with an ellipsis.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = collapsed ? "\uE76C" : "\uE70D", FontFamily = iconFont, FontSize = 9,
            Foreground = SupportBrush("NxAccent"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        var groupName = GroupsPresentation.DisplayName(group);
        var title = new TextBlock
        {
            Text = groupName, FontFamily = font, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = SupportBrush("NxTextPrimary"), TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center, ToolTip = groupName
        };
        Grid.SetColumn(title, 1);
        header.Children.Add(title);
        var count = new TextBlock
        {
            Text = GroupsPresentation.MemberCount(group.Members.Count, group.MaxMembers), FontFamily = font,
            FontSize = 10, Foreground = SupportBrush("NxTextMuted"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        };
        Grid.SetColumn(count, 2);
        header.Children.Add(count);
        var toggle = new Button
        {
            Style = SupportStyle("NxRowButtonStyle"), Content = header, Padding = new Thickness(2, 2, 2, 4),
            Margin = new Thickness(0, 0, 0, 2), ToolTip = Loc.T(collapsed ? "Ov_Groups_Widget_Expand" : "Ov_Groups_Widget_Collapse")
        };
        AutomationProperties.SetAutomationId(toggle, "GroupsWidgetToggle");
        AutomationProperties.SetName(toggle, groupName + " — " + Loc.T(collapsed ? "Ov_Groups_Widget_Expand" : "Ov_Groups_Widget_Collapse"));
        // Flips and persists the collapsed flag, then re-renders. The flag is part of the
        // signature, so this call is never skipped as unchanged.
        toggle.Click += (_, _) =>
        {
            App.Settings.GroupsWidgetCollapsed = !App.Settings.GroupsWidgetCollapsed;
            App.SaveSettings();
            RenderGroupsWidget(window);
        };
        content.Children.Add(toggle);
        // The voice line is added before the collapsed check, so it stays visible while the member
        // list is hidden, but only when the group rules report group voice as available.
        if (available)
        {
            var me = GroupsPresentation.Me(group);
            // A user who is not found among the members is treated as not in voice. The
            // availability argument is true here because this branch already requires it.
            var myVoice = me == null ? GroupsPresentation.MemberVoice.None : GroupsPresentation.VoiceOf(me, voice, true);
            var pushToTalk = Alvefen.Overlay.Services.Voice.VoiceRules.DisplayGroupKey(App.Settings.GroupPushToTalkKey);
            // Only None, Off, Muted and SpeakingGroup have their own text. Every other state falls
            // to the default, which shows "voice on" and appends the push-to-talk key only when
            // DisplayGroupKey returns one.
            var (vText, vBrush) = myVoice switch
            {
                GroupsPresentation.MemberVoice.None => (Loc.T("Ov_Groups_NotInVoice"), SupportBrush("NxTextMuted")),
                GroupsPresentation.MemberVoice.Off => (Loc.T("Ov_Groups_VoiceOff"), SupportBrush("NxTextMuted")),
                GroupsPresentation.MemberVoice.Muted => (Loc.T("Ov_Groups_Muted"), SupportBrush("NxDanger")),
                GroupsPresentation.MemberVoice.SpeakingGroup => (Loc.T("Ov_Groups_Widget_Sending"), WidgetVisuals.Brush("#7AA2FF")),
                _ => (pushToTalk == null ? Loc.T("Ov_Groups_Widget_VoiceOn")
                    : Loc.T("Ov_Groups_Widget_VoiceOn") + " · " + Loc.F("Voice_Panel_GroupKey", pushToTalk),
                    SupportBrush("NxSuccess"))
            };
            content.Children.Add(GroupsWidgetVoiceLine(vText, vBrush, font));
        }
        // A collapsed widget ends after the header and the voice line.
        if (collapsed) return;
        foreach (var member in GroupsPresentation.OrderedMembers(group.Members))
        {
            // This uses the same VoiceOf call and arguments as the signature, so the rows always
            // match what the signature captured.
            var voiceState = GroupsPresentation.VoiceOf(member, voice, available);
            var memberRow = new Grid { Margin = new Thickness(2, 2, 0, 0) };
            memberRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            memberRow.ColumnDefinitions.Add(new ColumnDefinition());
            memberRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The dot is filled, and loses its outline, only while the member is speaking. It is
            // blue for group speech and uses the success brush for nearby speech. Otherwise it is
            // an outline whose colour depends on whether the member is online.
            var speaking = voiceState is GroupsPresentation.MemberVoice.SpeakingGroup or GroupsPresentation.MemberVoice.SpeakingNear;
            memberRow.Children.Add(new Ellipse
            {
                Width = 6, Height = 6, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                Fill = speaking ? (voiceState == GroupsPresentation.MemberVoice.SpeakingGroup ? WidgetVisuals.Brush("#7AA2FF") : SupportBrush("NxSuccess")) : Brushes.Transparent,
                Stroke = SupportBrush(member.Online ? "NxTextMuted" : "NxBorderSubtle"),
                StrokeThickness = speaking ? 0 : 1,
                ToolTip = GroupsPresentation.VoiceText(voiceState)
            });
            var name = new TextBlock
            {
                FontFamily = font, FontSize = 11,
                Foreground = SupportBrush(member.Online ? "NxTextSecondary" : "NxTextMuted"),
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = member.Name
            };
            // Leaders get a small accent icon run placed before their name inside the same
            // TextBlock, so trimming applies to both.
            if (member.IsLeader)
                name.Inlines.Add(new Run("\uE735 ") { FontFamily = iconFont, FontSize = 9, Foreground = SupportBrush("NxAccent") });
            name.Inlines.Add(new Run(member.Name));
            Grid.SetColumn(name, 1);
            memberRow.Children.Add(name);
            // The right-hand column shows the offline label first. For online members it shows an
            // icon only when voice is Off or Muted, using the danger brush for Muted. In every
            // other case it stays empty.
            TextBlock? state = null;
            if (!member.Online)
                state = new TextBlock
                {
                    Text = Loc.T("Ov_Groups_Offline"), FontFamily = font, FontSize = 9.5,
                    Foreground = SupportBrush("NxTextMuted"), VerticalAlignment = VerticalAlignment.Center
                };
            else if (voiceState is GroupsPresentation.MemberVoice.Off or GroupsPresentation.MemberVoice.Muted)
                state = new TextBlock
                {
                    Text = "\uEC54", FontFamily = iconFont, FontSize = 10,
                    Foreground = SupportBrush(voiceState == GroupsPresentation.MemberVoice.Muted ? "NxDanger" : "NxTextMuted"),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = GroupsPresentation.VoiceText(voiceState)
                };
            if (state != null)
            {
                state.Margin = new Thickness(6, 0, 0, 0);
                Grid.SetColumn(state, 2);
                memberRow.Children.Add(state);
            }
            AutomationProperties.SetAutomationId(memberRow, "GroupsWidgetMember");
            AutomationProperties.SetName(memberRow, member.Name);
            content.Children.Add(memberRow);
        }
    }

    /// <summary>
    /// The standalone skin editor always lays out as Compact, whatever mode was last applied.
    /// </summary>
    private OverlayShellLayout Shell
        => OverlayShellLayout.For(_standaloneSkinEditor ? OverlayLayoutMode.Compact : _appliedLayoutMode);

    private void LayoutMode_Click(object sender, RoutedEventArgs e)
        => SetLayoutMode(OverlayLayout.Other(_appliedLayoutMode));

    /// <summary>
    /// Stores the mode key and marks it as chosen by the user, then applies it from settings. This
    /// does nothing in the skin editor.
    /// </summary>
    public void SetLayoutMode(OverlayLayoutMode mode)
    {
        if (_standaloneSkinEditor) return;
        App.Settings.LayoutMode = OverlayLayout.Key(mode);
        App.Settings.LayoutModeChosen = true;
        ApplyLayoutModeFromSettings();
    }

    /// <summary>
    /// The mode is read back from settings, so callers only need to write the setting. When the
    /// mode is unchanged, only the button is refreshed.
    /// </summary>
    private void ApplyLayoutModeFromSettings()
    {
        if (_standaloneSkinEditor) return;
        var mode = OverlayLayout.Parse(App.Settings.LayoutMode);
        if (mode == _appliedLayoutMode) { UpdateLayoutModeButton(); return; }
        // SaveBounds runs while _appliedLayoutMode still holds the old mode, and RestoreBoundsSafe
        // runs after it changes. Swapping these steps would save and restore against the wrong
        // mode.
        SaveBounds();
        var from = _appliedLayoutMode;
        _appliedLayoutMode = mode;
        RestoreBoundsSafe();
        ApplyPanelVisibility();
        ApplySidebarMode();
        // Clearing these cached markers makes RenderCurrentTab rebuild the map card and the shop
        // header for the new layout.
        _mapCardBuilt = false;
        _shopHeaderRenderedFor = null;
        RenderCurrentTab();
        UpdateLayoutModeButton();
        App.SaveSettings();
        OverlayRuntimeLog.Lifetime("layout-mode", $"from={OverlayLayout.Key(from)} to={OverlayLayout.Key(mode)} tab={_tab}");
    }

    /// <summary>
    /// Hidden in the skin editor. The tooltip and icon describe the mode the button switches to,
    /// not the current one.
    /// </summary>
    private void UpdateLayoutModeButton()
    {
        if (LayoutModeButton == null) return;
        var expanded = _appliedLayoutMode == OverlayLayoutMode.Expanded;
        LayoutModeButton.Visibility = _standaloneSkinEditor ? Visibility.Collapsed : Visibility.Visible;
        LayoutModeButton.ToolTip = Loc.T(expanded ? "Layout_SwitchToCompact" : "Layout_SwitchToExpanded");
        if (LayoutModeButton.Content is TextBlock icon) icon.Text = expanded ? "\uE73F" : "\uE740";
    }
    // Raw capability bits -> the map mirror. A null StaffPermissions list means unrestricted.
    internal static bool MayMirrorMapStyle(OverlayAdminAccessDto access) =>
        access.IsServerOwner || access.StaffPermissions == null || access.StaffPermissions.Contains("population");

    /// <summary>
    /// History is keyed by user id and server id. A null scope means no user or server context, and
    /// then no history is read or written.
    /// </summary>
    private static string? CurrentNotificationScope() =>
        NotificationCenter.ScopeKey(App.ServerContext.User?.Id, App.ServerContext.Server?.Id);

    /// <summary>
    /// With create false, a missing scope returns null, so read-only callers never add empty lists.
    /// With create true, an empty list is stored for the scope. Missing history is first replaced
    /// by an ordinal-keyed dictionary.
    /// </summary>
    private static List<NotificationEntry>? NotificationList(bool create)
    {
        var scope = CurrentNotificationScope();
        if (scope == null) return null;
        App.Settings.NotificationHistory ??= new Dictionary<string, List<NotificationEntry>>(StringComparer.Ordinal);
        if (App.Settings.NotificationHistory.TryGetValue(scope, out var list)) return list;
        return create ? App.Settings.NotificationHistory[scope] = new List<NotificationEntry>() : null;
    }

    internal void PublishNotification(string key, string category, string title, string body,
        string severity = "routine", string? target = null,
        bool read = false, bool toast = true, DateTimeOffset? at = null)
    {
        // Forwarding keeps a single history: the skin editor delegates to _owner and stores
        // nothing itself.
        if (_standaloneSkinEditor)
        {
            // Modal dialogs (skin editor) own no notification history — the owner's does.
            _owner?.PublishNotification(key, category, title, body, severity, target, read, toast, at);
            return;
        }
        try
        {
            var list = NotificationList(true);
            if (list == null) return;
            var entry = new NotificationEntry
            {
                Key = key, Category = category, Severity = severity, Title = title, Body = body,
                At = at ?? DateTimeOffset.UtcNow, Read = read, Target = target
            };
            // When TryAdd rejects the entry under the disabled categories and the current time,
            // nothing is saved, logged, badged or toasted.
            if (!NotificationCenter.TryAdd(list, entry, App.Settings.NotificationDisabledCategories ?? new List<string>(), DateTimeOffset.UtcNow))
                return;
            App.SaveSettings();
            OverlayRuntimeLog.Live("notify", "category=" + category + " severity=" + entry.Severity);
            UpdateNotificationBell();
            if (_notifyPanelOpen) RenderNotificationCenter();
            // A toast needs the caller's request, a loaded window, and NotificationCenter's
            // verdict on the toast and quiet-mode settings. A severity of "warning" is passed to
            // the toast as a flag.
            if (toast && IsLoaded
                && NotificationCenter.ShouldToast(entry, App.Settings.NotificationToastsEnabled, App.Settings.NotificationQuietMode))
                ToastWindow.ShowNotification(this, CategoryLabel(category), entry.Title, entry.Body,
                    entry.Severity == "warning");
        }
        catch { /* notifications never destabilize the overlay */ }
    }

    /// <summary>
    /// A category is enabled unless it appears in the disabled list. A null list enables every
    /// category.
    /// </summary>
    private static bool NotificationCategoryEnabled(string category)
        => !(App.Settings.NotificationDisabledCategories?.Contains(category) ?? false);

    /// <summary>
    /// The first count seen for a scope only sets the baseline, so unread replies that already
    /// exist after a sign-in or server switch raise no notification.
    /// </summary>
    private void ObserveSupportUnread(int unread)
    {
        var scope = CurrentNotificationScope();
        if (scope == null) return;
        if (scope != _supportUnreadBaselineScope)
        {
            _supportUnreadBaselineScope = scope;
            _supportUnreadBaseline = unread;
            return;
        }
        var arrived = NotificationCenter.SupportReplyArrived(_supportUnreadBaseline, unread);
        // The baseline is updated on every call, whether or not an arrival was detected, so each
        // change is judged against the previous observation.
        _supportUnreadBaseline = unread;
        if (!arrived) return;
        // The key combines the millisecond time and the unread count, so separate arrivals stay
        // distinct. The toast is suppressed while the support panel is already open.
        PublishNotification($"support:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}:{unread}", "support",
            Loc.T("Notify_SupportReplyTitle"), Loc.Plural("Support_UnreadBadge", unread),
            target: "support", toast: !_supportPanelOpen);
    }

    /// <summary>
    /// A fresh GUID makes each garage event unique. Entries arrive already read, so they never
    /// raise the unread badge.
    /// </summary>
    private void PublishGarageNotification(string action, string title, string body)
        => PublishNotification($"garage:{action}:{Guid.NewGuid():N}", "garage",
            title, body, target: "storage", read: true);

    /// <summary>
    /// Shop entries are also pre-read, and they additionally never toast.
    /// </summary>
    private void PublishShopNotification(string action, string title, string body)
        => PublishNotification($"shop:{action}:{Guid.NewGuid():N}", "shop",
            title, body, target: "shop", read: true, toast: false);

    /// <summary>
    /// Clearing the baseline scope makes the next ObserveSupportUnread call re-baseline instead of
    /// comparing counts across scopes.
    /// </summary>
    private void ResetNotificationScopeState()
    {
        _supportUnreadBaseline = null;
        _supportUnreadBaselineScope = null;
        _notifyMessagesOk = null;
        UpdateNotificationBell();
        if (_notifyPanelOpen) RenderNotificationCenter();
    }

    /// <summary>
    /// Reads with create false, so refreshing the bell never adds an empty history. Zero unread
    /// hides the badge and uses the plain title as the tooltip and accessible name.
    /// </summary>
    private void UpdateNotificationBell()
    {
        if (NotificationBellButton == null) return;
        NotificationBellButton.Visibility = _standaloneSkinEditor ? Visibility.Collapsed : Visibility.Visible;
        var list = NotificationList(false);
        var unread = list != null ? NotificationCenter.UnreadCount(list) : 0;
        NotificationBellBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        NotificationBellBadgeText.Text = NotificationCenter.BadgeText(unread);
        var tip = unread > 0 ? Loc.F("Notify_BellUnread", unread) : Loc.T("Notify_Title");
        NotificationBellButton.ToolTip = tip;
        AutomationProperties.SetName(NotificationBellButton, tip);
    }

    private void NotificationBell_Click(object sender, RoutedEventArgs e)
        => SetNotificationPanelOpen(!_notifyPanelOpen);

    /// <summary>
    /// The panel opens only when requested outside the skin editor while the window is visible and
    /// not minimized. Closing it also closes the settings view, and opening it closes the support
    /// panel, so the two panels never show together.
    /// </summary>
    private void SetNotificationPanelOpen(bool open)
    {
        _notifyPanelOpen = open && !_standaloneSkinEditor && IsVisible && WindowState != WindowState.Minimized;
        if (!_notifyPanelOpen) _notifySettingsOpen = false;
        if (_notifyPanelOpen && _supportPanelOpen) SetSupportPanelOpen(false);
        // Content is rendered and placed before IsOpen is set, so the popup appears already filled
        // and positioned.
        if (_notifyPanelOpen) { RenderNotificationCenter(); PlaceNotificationPanel(); }
        NotificationCenterPopup.IsOpen = _notifyPanelOpen;
    }

    /// <summary>
    /// The panel is right-aligned inside CenterPanel with a 10 margin and clamped at 0. For
    /// example, widths of 800 and 360 give 430. Assigning left plus 1 first makes the final
    /// assignment a real change even when left equals the current offset, so the Popup recomputes
    /// its position.
    /// </summary>
    private void PlaceNotificationPanel()
    {
        var left = Math.Max(0, CenterPanel.ActualWidth - NotificationCenterPanel.Width - 10);
        NotificationCenterPopup.HorizontalOffset = left + 1;
        NotificationCenterPopup.HorizontalOffset = left;
        NotificationCenterPopup.VerticalOffset = 56;
    }
}
