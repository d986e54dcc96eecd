/*
 * Builds the WPF rows and cards for the player-group panel: a row per member, a card of outgoing
 * invites, a settings card with a read mode and an edit mode, a leave/disband action card, and a
 * small voice line for a widget. Member rows and invite countdowns are built once and then
 * recorded in `_groupsVoiceRows` and `_groupsCountdowns`. `UpdateGroupsVoiceIndicators` and
 * `UpdateGroupsCountdowns` later restyle or retext those recorded elements in place, without
 * rebuilding the visual tree. Switching the settings card between modes changes `_groupsEditOpen`
 * and calls `RenderGroupsSurfaces` to rebuild the surface.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using MemberVoice = Alvefen.Overlay.Services.GroupsPresentation.MemberVoice;
namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// Builds one member row and registers its voice-dependent parts for later updates. `index`
    /// only makes automation ids unique, and `showVoice` decides whether the status line gets a
    /// voice-activity run.
    /// </summary>
    private FrameworkElement GroupsMemberRow(
        PlayerGroupDto group,
        PlayerGroupMemberDto member,
        bool showVoice,
        int index)
    {
        // The negative horizontal margin cancels the 6-unit padding, so the hover background and
        // border reach the card edges while the content stays aligned with the rest of the card.
        // The border is always 1 thick with a transparent brush, so setting `BorderBrush` later
        // for group speech does not shift the layout.
        var row = new Border
        {
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(-6, 0, -6, 0),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent
        };
        // The five columns are: avatar (column 0 by default), leader badge, stretching name/status
        // text, voice glyph, and hover actions.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(GroupsAvatar(member.Name, member.Online, 28));
        if (member.IsLeader)
        {
            var leader = new TextBlock
            {
                Text = "\uE735",
                FontFamily = (FontFamily)FindResource("NxIconFont"),
                FontSize = 12,
                Foreground = SupportBrush("NxAccent"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = Loc.T("Ov_Groups_LeaderBadge")
            };
            // The badge is only an icon glyph, so it gets an automation name for screen readers as
            // well as a tooltip.
            AutomationProperties.SetName(leader, Loc.T("Ov_Groups_LeaderBadge"));
            Grid.SetColumn(leader, 1);
            grid.Children.Add(leader);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        var nameText = new TextBlock
        {
            Style = SupportStyle("NxValueStyle"),
            FontSize = 13,
            Foreground = SupportBrush(member.Online ? "NxTextPrimary" : "NxTextSecondary"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = member.Name
        };
        // The name is a `Run` inside `Inlines` so the "you" suffix can follow it with its own
        // brush and weight in the same trimmed line.
        nameText.Inlines.Add(new Run(member.Name));
        if (member.IsMe)
        {
            nameText.Inlines.Add(new Run(" " + Loc.T("Ov_Groups_YouSuffix"))
            {
                Foreground = SupportBrush("NxTextMuted"),
                FontWeight = FontWeights.Normal
            });
        }

        text.Children.Add(nameText);
        var status = new TextBlock
        {
            Style = SupportStyle("NxSecondaryStyle"),
            FontSize = PlayerMapLabelSize,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        status.Inlines.Add(new Run(Loc.T(member.Online ? "Ov_Groups_Online" : "Ov_Groups_Offline")));
        // `activity` stays null when `showVoice` is false, and `UpdateGroupsVoiceIndicators` then
        // leaves the status text alone for this row.
        Run? activity = null;
        if (showVoice)
        {
            status.Inlines.Add(new Run(" · "));
            activity = new Run();
            status.Inlines.Add(activity);
        }

        text.Children.Add(status);
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);
        // The glyph starts collapsed; `UpdateGroupsVoiceIndicators` sets its icon, color and
        // visibility from the member's voice state.
        var voiceGlyph = new TextBlock
        {
            FontFamily = (FontFamily)FindResource("NxIconFont"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            Visibility = Visibility.Collapsed
        };
        Grid.SetColumn(voiceGlyph, 3);
        grid.Children.Add(voiceGlyph);
        row.Child = grid;
        // The promote and remove buttons only exist when `GroupsPresentation.CanActOn` allows
        // acting on this member for this group.
        if (GroupsPresentation.CanActOn(group, member))
        {
            // The actions start at opacity 0 rather than collapsed, so they keep their layout
            // space and stay focusable. Hover or keyboard focus makes them visible.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0), Opacity = 0 };
            var promote = GroupsButton(
                Loc.T("Ov_Groups_MakeLeader"),
                "NxGhostButtonStyle",
                "GroupsMakeLeader_" + index,
                () => TransferGroupLeaderAsync(member),
                true);
            var remove = GroupsButton(
                Loc.T("Ov_Groups_Remove"),
                "NxGhostButtonStyle",
                "GroupsRemove_" + index,
                () => RemoveGroupMemberAsync(member),
                true);

            remove.Foreground = SupportBrush("NxDanger");
            promote.Margin = new Thickness(0, 0, 4, 0);
            remove.Margin = new Thickness(0);
            actions.Children.Add(promote);
            actions.Children.Add(remove);
            Grid.SetColumn(actions, 4);
            grid.Children.Add(actions);
            row.MouseEnter += (_, _) => actions.Opacity = 1;
            row.MouseLeave += (_, _) => actions.Opacity = 0;
            // Keyboard users tabbing into the buttons also reveal them, and they fade again when
            // focus leaves the panel.
            actions.IsKeyboardFocusWithinChanged += (_, _) => actions.Opacity = actions.IsKeyboardFocusWithin ? 1 : 0;
        }

        // The current user's row gets a fixed automation id, and every other row uses its
        // position, e.g. `GroupsMember_2`.
        AutomationProperties.SetAutomationId(row, member.IsMe ? "GroupsMember_Me" : "GroupsMember_" + index);
        AutomationProperties.SetName(row, member.Name);
        // The tuple keeps the member, border, glyph and optional activity run so voice updates can
        // touch only these elements.
        _groupsVoiceRows.Add((member, row, voiceGlyph, activity));
        return row;
    }

    /// <summary>
    /// Restyles every registered member row from the current voice snapshot. It returns at once
    /// when no rows are registered.
    /// </summary>
    private void UpdateGroupsVoiceIndicators()
    {
        if (_groupsVoiceRows.Count == 0) return;
        // With no voice service the snapshot is null, and with no group data group voice counts as
        // unavailable. `VoiceOf` receives both as they are.
        var snapshot = App.Voice?.Snapshot;
        var groupVoiceAvailable = _groups?.Rules.GroupVoiceAvailable ?? false;
        foreach (var row in _groupsVoiceRows)
        {
            var voice = GroupsPresentation.VoiceOf(row.member, snapshot, groupVoiceAvailable);
            if (row.activity is not null) row.activity.Text = GroupsPresentation.VoiceText(voice);
            // Group speech gets both the colored border and the hover background; nearby speech
            // gets only the background. Every other state clears both.
            var speaking = voice is MemberVoice.SpeakingNear or MemberVoice.SpeakingGroup;
            row.row.BorderBrush = voice == MemberVoice.SpeakingGroup ? WidgetVisuals.Brush("#7AA2FF") : Brushes.Transparent;
            row.row.Background = speaking ? SupportBrush("NxSurfaceHover") : Brushes.Transparent;
            // The glyph is hidden only for `Off`. `Muted` keeps it visible with the same icon as
            // `Off` but in the danger brush.
            row.glyph.Visibility = voice == MemberVoice.Off ? Visibility.Collapsed : Visibility.Visible;
            row.glyph.Text = voice is MemberVoice.Off or MemberVoice.Muted ? "\uEC54" : "\uE720";
            row.glyph.Foreground = voice switch
            {
                MemberVoice.SpeakingGroup => WidgetVisuals.Brush("#7AA2FF"),
                MemberVoice.SpeakingNear => SupportBrush("NxSuccess"),
                MemberVoice.Muted => SupportBrush("NxDanger"),
                _ => SupportBrush("NxTextMuted")
            };
            row.glyph.ToolTip = GroupsPresentation.VoiceText(voice);
        }
    }
    /// <summary>
    /// Rewrites each registered countdown run from its stored deadline and `now`, so invite timers
    /// advance without rebuilding the invite card.
    /// </summary>
    private void UpdateGroupsCountdowns(DateTimeOffset now)
    {
        foreach (var countdown in _groupsCountdowns)
        {
            countdown.label.Text = GroupsPresentation.Countdown(countdown.deadline, now);
        }
    }

    /// <summary>
    /// Lists outgoing invites, each as the invitee's name over an "invited by" line with a live
    /// countdown, plus a withdraw button when allowed.
    /// </summary>
    private FrameworkElement GroupsOutgoingCard(PlayerGroupDto group, IReadOnlyList<PlayerGroupOutgoingInviteDto> invites, DateTimeOffset now)
    {
        var stack = new StackPanel();
        stack.Children.Add(GroupsCaption(Loc.T("Ov_Groups_OutgoingTitle"), 0));
        for (var i = 0; i < invites.Count; i++)
        {
            var invite = invites[i];
            // Only the first invite row has no top gap; each later row is spaced 8 units below the
            // previous one.
            var row = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = invite.ToName, Style = SupportStyle("NxValueStyle"), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = invite.ToName });
            // The tooltip repeats the inviter text because the status line can be trimmed with an
            // ellipsis.
            var status = new TextBlock { Style = SupportStyle("NxSecondaryStyle"), FontSize = PlayerMapLabelSize, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = Loc.F("Ov_Groups_InvitedBy", invite.FromName) };
            status.Inlines.Add(new Run(Loc.F("Ov_Groups_InvitedBy", invite.FromName) + " · "));
            var countdown = new Run(GroupsPresentation.Countdown(invite.ExpiresAt, now));
            status.Inlines.Add(countdown);
            // The countdown run is registered with its expiry so `UpdateGroupsCountdowns` can keep
            // it current.
            _groupsCountdowns.Add((countdown, invite.ExpiresAt));
            text.Children.Add(status);
            row.Children.Add(text);
            if (GroupsPresentation.CanWithdraw(group, invite))
            {
                // The automation id uses the invite's id instead of the loop index, so it stays
                // tied to that invite if the list order changes.
                var withdraw = GroupsButton(Loc.T("Ov_Groups_Withdraw"), "NxGhostButtonStyle", "GroupsWithdraw_" + invite.InviteId, () => WithdrawGroupInviteAsync(invite), true);
                withdraw.Margin = new Thickness(8, 0, 0, 0);
                withdraw.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(withdraw, 1);
                row.Children.Add(withdraw);
            }

            stack.Children.Add(row);
        }

        return GroupsCard(stack, "GroupsOutgoing", Loc.T("Ov_Groups_OutgoingTitle"));
    }

    /// <summary>
    /// In read mode the card shows the members-can-invite switch and an edit button. When
    /// `_groupsEditOpen` is set, name and description inputs and save/cancel buttons follow the
    /// switch.
    /// </summary>
    private FrameworkElement GroupsSettingsCard(PlayerGroupDto group, PlayerGroupServerRulesDto rules)
    {
        var stack = new StackPanel();
        stack.Children.Add(GroupsCaption(Loc.T("Ov_Groups_SettingsTitle"), 0));
        // The switch shows the group's current setting but is disabled whenever the server rules
        // turn invites off.
        var invite = new CheckBox
        {
            Style = SupportStyle("NxSwitchRowStyle"),
            Margin = new Thickness(0, 0, 0, 4),
            IsChecked = group.MembersCanInvite,
            IsEnabled = rules.InvitesEnabled,
            Content = new TextBlock { Text = Loc.T("Ov_Groups_MembersCanInvite"), TextWrapping = TextWrapping.Wrap, FontSize = 12.5 }
        };
        AutomationProperties.SetAutomationId(invite, "GroupsMembersCanInvite");
        AutomationProperties.SetName(invite, Loc.T("Ov_Groups_MembersCanInvite"));
        // The handler runs on `Click` rather than on checked-state changes, so setting `IsChecked`
        // while building the card does not send a request.
        invite.Click += async (_, _) => await SetMembersCanInviteAsync(invite.IsChecked == true);
        stack.Children.Add(invite);
        // This early return is the read-mode path; the code below only runs while editing.
        if (!_groupsEditOpen)
        {
            var edit = GroupsButton(Loc.T("Ov_Groups_Edit"), "NxSecondaryButtonStyle", "GroupsEditOpen", GroupsOpenEditAsync, false);
            stack.Children.Add(GroupsButtonRow(4, edit));
            return GroupsCard(stack, "GroupsSettings", Loc.T("Ov_Groups_SettingsTitle"));
        }

        // The inputs take `_groupsEditName` and `_groupsEditDescription` by reference with length
        // limits of 32 and 140, and save reads the edited values from those fields.
        stack.Children.Add(GroupsField(Loc.T("Ov_Groups_NameLabel"), GroupsInput(ref _groupsEditName, 32, "GroupsEditName", Loc.T("Ov_Groups_NameLabel"), false), 4));
        stack.Children.Add(GroupsHelp(Loc.T("Ov_Groups_NameEmptyHint"), 4));
        stack.Children.Add(GroupsField(Loc.T("Ov_Groups_DescriptionLabel"), GroupsInput(ref _groupsEditDescription, 140, "GroupsEditDescription", Loc.T("Ov_Groups_DescriptionLabel"), true), 8));
        var save = GroupsButton(Loc.T("Common_Save"), "NxPrimaryButtonStyle", "GroupsEditSave", SaveGroupSettingsAsync, false);
        // Cancel clears the edit flag and forces a re-render, which rebuilds this card through the
        // read-mode path.
        var cancel = GroupsButton(Loc.T("Common_Cancel"), "NxGhostButtonStyle", "GroupsEditCancel", () =>
        {
            _groupsEditOpen = false;
            RenderGroupsSurfaces(force: true);
            return Task.CompletedTask;
        }, false);
        stack.Children.Add(GroupsButtonRow(12, save, cancel));
        return GroupsCard(stack, "GroupsSettings", Loc.T("Ov_Groups_SettingsTitle"));
    }

    /// <summary>
    /// Leave is always offered, while Disband is added only when the permissions allow it.
    /// </summary>
    private FrameworkElement GroupsActionsCard(GroupsPresentation.Permissions p)
    {
        var buttons = new List<Button>
        {
            GroupsButton(Loc.T("Ov_Groups_Leave"), "NxWarningButtonStyle", "GroupsLeave", LeaveGroupAsync, false)
        };
        if (p.CanDisband)
        {
            buttons.Add(GroupsButton(Loc.T("Ov_Groups_Disband"), "NxDangerButtonStyle", "GroupsDisband", DisbandGroupAsync, false));
        }

        // The cast expects `GroupsButtonRow` to return a `WrapPanel`; any other panel type would
        // throw here.
        var row = (WrapPanel)GroupsButtonRow(0, buttons.ToArray());
        row.Margin = new Thickness(0, 0, 0, -4);
        return GroupsCard(row, "GroupsActions", null);
    }

    /// <summary>
    /// Builds a static one-line voice status: a 6-unit dot and a trimmed label, both drawn with the
    /// given brush. The full text also serves as the tooltip and automation name, since the label
    /// may be cut off.
    /// </summary>
    internal static Grid GroupsWidgetVoiceLine(string text, Brush brush, FontFamily font)
    {
        var line = new Grid { Margin = new Thickness(2, 0, 0, 4), ToolTip = text };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition());
        line.Children.Add(new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = brush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        var label = new TextBlock { Text = text, FontFamily = font, FontSize = 10.5, Foreground = brush, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1);
        line.Children.Add(label);
        AutomationProperties.SetAutomationId(line, "GroupsWidgetVoice");
        AutomationProperties.SetName(line, text);
        return line;
    }
}
