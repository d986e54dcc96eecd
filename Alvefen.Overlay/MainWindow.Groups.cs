/*
 * Builds the WPF pieces of the overlay's groups panel: a no-group card with an inline create form,
 * a card of incoming invites, a player search card with one row per result, and the group card
 * with its voice switch and member list. Each builder makes a fresh tree from the DTOs it is given
 * and wraps it with GroupsCard. The create inputs and the search field live in fields and are
 * detached from their old parent before reuse, so typed text survives each
 * RenderGroupsSurfaces(true) rebuild. Buttons hand their work to async methods such as
 * CreateGroupAsync, and each invite countdown Run is recorded with its expiry in
 * _groupsCountdowns.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Voice;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// Creates the box only while the ref field is null, so maxLength, multiline and the automation
    /// id apply on the first call alone; later calls return the same box with its text intact and
    /// only refresh the accessible name.
    /// </summary>
    private TextBox GroupsInput(ref TextBox field, int maxLength, string automationId, string label, bool multiline = false)
    {
        if (field is null)
        {
            field = new TextBox { Style = SupportStyle("NxInputStyle"), MaxLength = maxLength };
            if (multiline)
            {
                field.Height = 52;
                field.TextWrapping = TextWrapping.Wrap;
                field.VerticalContentAlignment = VerticalAlignment.Top;
                field.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                // Keeps the style's left and right padding and only tightens top and bottom to 4
                // for the taller multi-line box.
                field.Padding = new Thickness(field.Padding.Left, 4, field.Padding.Right, 4);
            }
            AutomationProperties.SetAutomationId(field, automationId);
        }
        // Set on every call, unlike the automation id, so a label translated since the box was
        // created reaches screen readers.
        AutomationProperties.SetName(field, label);
        // A WPF element can have only one parent, so the reused box must leave the previous card
        // before the caller adds it to a new panel.
        Detach(field);
        return field;
    }

    /// <summary>
    /// Handles three kinds of parent; a null parent or any other parent type matches no case and is
    /// left as it is.
    /// </summary>
    private static void Detach(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel panel: panel.Children.Remove(element); break;
            case Decorator decorator: decorator.Child = null; break;
            case ContentControl content: content.Content = null; break;
        }
    }

    /// <summary>
    /// Label sits above the box and is trimmed with an ellipsis rather than wrapped; top becomes
    /// the stack's top margin.
    /// </summary>
    private FrameworkElement GroupsField(string label, TextBox box, double top)
    {
        var stack = new StackPanel { Margin = new Thickness(0, top, 0, 0) };
        stack.Children.Add(new TextBlock
        {
            Text = label,
            Style = SupportStyle("NxHelpStyle"),
            TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(0, 0, 0, 4),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        stack.Children.Add(box);
        return stack;
    }

    /// <summary>
    /// Each button's margin is overwritten with 8 on the right and 4 below, so buttons keep their
    /// spacing when the WrapPanel breaks onto a second line.
    /// </summary>
    private FrameworkElement GroupsButtonRow(double top, params Button[] buttons)
    {
        var row = new WrapPanel { Margin = new Thickness(0, top, 0, 0) };
        foreach (var button in buttons)
        {
            button.Margin = new Thickness(0, 0, 8, 4);
            row.Children.Add(button);
        }
        return row;
    }

    // ----- sections ------------------------------------------------------

    private FrameworkElement GroupsNoGroupCard(PlayerGroupStateDto state)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = Loc.T("Ov_Groups_NoGroupTitle"), Style = SupportStyle("NxSectionTitleStyle"), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = Loc.T("Ov_Groups_NoGroupBody"), Style = SupportStyle("NxBodyStyle"), Foreground = SupportBrush("NxTextMuted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

        // The voice hint appears only when the server rules report group voice as available.
        if (state.Rules.GroupVoiceAvailable)
            stack.Children.Add(GroupsHelp(Loc.T("Ov_Groups_NoGroupVoiceHint"), 4));

        // _groupsCreateOpen picks between the single Create button and the expanded form; open and
        // cancel only flip the flag and rebuild, returning a completed task because GroupsButton
        // takes an async action.
        if (!_groupsCreateOpen)
        {
            var create = GroupsButton(Loc.T("Ov_Groups_Create"), "NxPrimaryButtonStyle", "GroupsCreateOpen", () => { _groupsCreateOpen = true; RenderGroupsSurfaces(true); return Task.CompletedTask; }, small: false);
            stack.Children.Add(GroupsButtonRow(12, create));
        }
        else
        {
            stack.Children.Add(GroupsCaption(Loc.T("Ov_Groups_Create"), 12));
            // Name is capped at 32 characters and the description at 140 in a wrapping box; both
            // boxes come from fields, so their text is carried across rebuilds of this card.
            stack.Children.Add(GroupsField(Loc.T("Ov_Groups_NameLabel"), GroupsInput(ref _groupsCreateName, 32, "GroupsCreateName", Loc.T("Ov_Groups_NameLabel")), 0));
            stack.Children.Add(GroupsHelp(Loc.T("Ov_Groups_NameEmptyHint"), 4));
            stack.Children.Add(GroupsField(Loc.T("Ov_Groups_DescriptionLabel"), GroupsInput(ref _groupsCreateDescription, 140, "GroupsCreateDescription", Loc.T("Ov_Groups_DescriptionLabel"), multiline: true), 8));
            var confirm = GroupsButton(Loc.T("Ov_Groups_CreateConfirm"), "NxPrimaryButtonStyle", "GroupsCreateConfirm", CreateGroupAsync, small: false);
            var cancel = GroupsButton(Loc.T("Common_Cancel"), "NxGhostButtonStyle", "GroupsCreateCancel", () => { _groupsCreateOpen = false; RenderGroupsSurfaces(true); return Task.CompletedTask; }, small: false);
            stack.Children.Add(GroupsButtonRow(12, confirm, cancel));
        }

        return GroupsCard(stack, "GroupsNoGroup", Loc.T("Ov_Groups_NoGroupTitle"));
    }

    private FrameworkElement GroupsIncomingCard(IReadOnlyList<PlayerGroupInviteDto> invites, DateTimeOffset now)
    {
        var stack = new StackPanel();
        stack.Children.Add(GroupsCaption(Loc.T("Ov_Groups_InvitesTitle"), 0));
        for (var i = 0; i < invites.Count; i++)
        {
            var invite = invites[i];
            var groupName = GroupsPresentation.InviteGroupName(invite);
            // The first invite has no top gap and each later one is pushed down by 12.
            var block = new StackPanel { Margin = new Thickness(0, i == 0 ? 0 : 12, 0, 0) };
            block.Children.Add(new TextBlock { Text = groupName, Style = SupportStyle("NxValueStyle"), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = groupName });

            // Built once per invite and also used as the tooltip, which therefore shows sender and
            // member count but not the countdown.
            var detail = $"{Loc.F("Ov_Groups_InviteFrom", invite.FromName)} · {GroupsPresentation.MemberCount(invite.MemberCount, invite.MaxMembers)}";
            var line = new TextBlock { Style = SupportStyle("NxSecondaryStyle"), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0), ToolTip = detail };
            line.Inlines.Add(new Run(detail + " · "));
            // The countdown is its own Run, so its text can be replaced later without rebuilding
            // the line; its first text is computed from the now passed in.
            var countdown = new Run(GroupsPresentation.Countdown(invite.ExpiresAt, now));
            line.Inlines.Add(countdown);
            _groupsCountdowns.Add((countdown, invite.ExpiresAt));
            block.Children.Add(line);

            // Automation ids carry the InviteId so each invite's buttons stay distinct, and the
            // lambdas capture the loop-local invite, so each button acts on its own invite.
            var accept = GroupsButton(Loc.T("Ov_Groups_Accept"), "NxPrimaryButtonStyle", $"GroupsAccept_{invite.InviteId}", () => AcceptGroupInviteAsync(invite));
            var decline = GroupsButton(Loc.T("Ov_Groups_Decline"), "NxSecondaryButtonStyle", $"GroupsDecline_{invite.InviteId}", () => DeclineGroupInviteAsync(invite));
            block.Children.Add(GroupsButtonRow(8, accept, decline));
            stack.Children.Add(block);
        }
        // GroupsCard supplies the card frame, automation id and name; only the border brush is
        // changed afterwards.
        var card = GroupsCard(stack, "GroupsIncoming", Loc.T("Ov_Groups_InvitesTitle"));
        // A pending incoming invite gets a warning-coloured border.
        card.BorderBrush = SupportBrush("NxWarning");
        return card;
    }

    // A search box with a magnifier and a translatable hint that disappears once there is text.
    // Singleton so the LanguageChanged handler holds one object.
    private Grid GroupsSearchField()
    {
        // Later calls hand back the cached host after detaching it, so the box, its TextChanged
        // handler and the language handler are created only once.
        if (_groupsSearchField is not null)
        {
            Detach(_groupsSearchField);
            return _groupsSearchField;
        }
        var host = new Grid();
        var box = GroupsSearchBox();
        // The box is detached before being placed in the new Grid, in case it already has a
        // parent.
        Detach(box);
        var placeholder = new TextBlock
        {
            Text = Loc.T("Ov_Groups_SearchPlaceholder"),
            FontSize = 12,
            Foreground = SupportBrush("NxTextDisabled"),
            Margin = new Thickness(ShopRowPreviewSize, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Action refresh = () => placeholder.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Run once immediately because the box may already hold text when the field is built.
        refresh();
        box.TextChanged += (_, _) => refresh();
        Loc.LanguageChanged += () => placeholder.Text = Loc.T("Ov_Groups_SearchPlaceholder");
        host.Children.Add(box);
        // Icon and placeholder are added after the box, so they draw over it in the same Grid
        // cell; with hit testing off, clicks on them still reach the box.
        host.Children.Add(new TextBlock
        {
            Text = "\uE721",
            FontFamily = (FontFamily)FindResource("NxIconFont"),
            FontSize = 12,
            Foreground = SupportBrush("NxTextMuted"),
            Margin = new Thickness(10, 0, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        });
        host.Children.Add(placeholder);
        _groupsSearchField = host;
        return host;
    }

    private FrameworkElement GroupsSearchCard(PlayerGroupDto? group, IReadOnlyList<PlayerGroupSearchResultDto>? results)
    {
        var stack = new StackPanel();
        stack.Children.Add(GroupsCaption(Loc.T("Ov_Groups_SearchTitle"), 0));
        // With no group yet, a hint notes that inviting creates one, and the field below gets an 8
        // top margin to clear that hint.
        if (group is null)
            stack.Children.Add(GroupsHelp(Loc.T("Ov_Groups_InviteCreatesGroup"), 0));

        var field = GroupsSearchField();
        // The margin is reset on each call because the cached field keeps whatever the previous
        // card set.
        field.Margin = new Thickness(0, group is null ? 8 : 0, 0, 0);
        stack.Children.Add(field);
        stack.Children.Add(GroupsHelp(Loc.F("Ov_Groups_SearchHint", 3), 4));

        // Only one state shows: searching wins over an error code, which wins over results; null
        // results with no search or error shows nothing below the hint.
        if (_groupsSearching)
            stack.Children.Add(GroupsHelp(Loc.T("Ov_Groups_SearchSearching"), 8));
        else if (_groupsSearchErrorCode is { } failure)
            stack.Children.Add(new TextBlock { Text = GroupsPresentation.ErrorText(failure), Style = SupportStyle("NxSecondaryStyle"), Foreground = SupportBrush("NxWarning"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        else if (results is not null)
        {
            // An empty result list shows the empty message and still adds an empty list panel.
            if (results.Count == 0)
                stack.Children.Add(GroupsHelp(Loc.T("Ov_Groups_SearchEmpty"), 8));
            var list = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            for (var i = 0; i < results.Count; i++)
                list.Children.Add(GroupsSearchRow(results[i], i));
            stack.Children.Add(list);
        }

        return GroupsCard(stack, "GroupsSearch", Loc.T("Ov_Groups_SearchTitle"));
    }

    private FrameworkElement GroupsSearchRow(PlayerGroupSearchResultDto player, int index)
    {
        // Three columns: avatar sized to content, name taking the remaining width, and the
        // trailing control sized to content.
        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(GroupsAvatar(player.Name, null, 24));
        var name = new TextBlock
        {
            Text = player.Name,
            Style = SupportStyle("NxValueStyle"),
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            ToolTip = player.Name
        };
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        // Example: InGroup false and Invited false gives an Invite button; InGroup false and
        // Invited true gives the accent Invited chip; InGroup true always gives the muted
        // In-a-group chip, whatever Invited says.
        FrameworkElement trailing = !player.InGroup
            ? player.Invited
                ? GroupsChip(Loc.T("Ov_Groups_Invited"), "NxAccent", "NxAccentSoft")
                : GroupsButton(Loc.T("Ov_Groups_Invite"), "NxSecondaryButtonStyle", $"GroupsInvite_{index}", () => InviteGroupPlayerAsync(player))
            : GroupsChip(Loc.T("Ov_Groups_InAGroup"), "NxTextMuted", null);
        // Zeroed so the trailing control sits flush with the row's right edge.
        trailing.Margin = new Thickness(0);
        Grid.SetColumn(trailing, 2);
        row.Children.Add(trailing);
        // The row id uses the result index, matching the index in the Invite button's id.
        AutomationProperties.SetAutomationId(row, $"GroupsSearchResult_{index}");
        AutomationProperties.SetName(row, player.Name);
        return row;
    }

    // ----- the group card ------------------------------------------------

    private FrameworkElement GroupsGroupCard(PlayerGroupDto group, PlayerGroupServerRulesDto rules, GroupsPresentation.Permissions p)
    {
        var stack = new StackPanel();
        var name = GroupsPresentation.DisplayName(group);
        // Header grid: the title takes the star column and the chips sit in the auto column at the
        // right.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The group name is cut with an ellipsis rather than wrapped; the tooltip carries the full name.
        var title = new StackPanel();
        var nameText = new TextBlock { Text = name, Style = SupportStyle("NxSectionTitleStyle"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = name };
        AutomationProperties.SetAutomationId(nameText, "GroupsName");
        title.Children.Add(nameText);
        if (!string.IsNullOrWhiteSpace(group.Description))
            title.Children.Add(new TextBlock { Text = group.Description, Style = SupportStyle("NxBodyStyle"), Foreground = SupportBrush("NxTextMuted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        header.Children.Add(title);

        var chips = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 2, 0, 0) };
        // For the leader, the badge is added first so it appears left of the member-count chip,
        // with 4 of spacing between them.
        if (group.IAmLeader)
        {
            var badge = GroupsChip(Loc.T("Ov_Groups_LeaderBadge"), "NxTextSecondary", "NxCardBackgroundAlt");
            badge.Margin = new Thickness(0, 0, 4, 0);
            chips.Children.Add(badge);
        }
        chips.Children.Add(GroupsChip(GroupsPresentation.MemberCount(group.Members.Count, group.MaxMembers), "NxTextSecondary", "NxCardBackgroundAlt"));
        Grid.SetColumn(chips, 1);
        header.Children.Add(chips);
        stack.Children.Add(header);

        // The voice row shows only when permissions allow it; the no-voice notice shows only when
        // the server lacks group voice, so voice available but not permitted shows neither.
        if (p.ShowVoice)
            stack.Children.Add(GroupsVoiceRow(group, rules));
        else if (!rules.GroupVoiceAvailable)
            stack.Children.Add(GroupsHelp(Loc.T("Ov_Groups_NoVoice"), 8));

        stack.Children.Add(GroupsCaption(Loc.T("Ov_Groups_MembersTitle"), 12));
        // Members are listed in the order OrderedMembers returns, and each row is told whether
        // voice is shown, with its index.
        var members = GroupsPresentation.OrderedMembers(group.Members);
        for (var i = 0; i < members.Count; i++)
            stack.Children.Add(GroupsMemberRow(group, members[i], p.ShowVoice, i));

        return GroupsCard(stack, "GroupsGroup", name);
    }

    private FrameworkElement GroupsVoiceRow(PlayerGroupDto group, PlayerGroupServerRulesDto rules)
    {
        // me may be null; the switch then shows checked because of the true fallback but stays
        // disabled.
        var me = GroupsPresentation.Me(group);
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = Loc.T("Ov_Groups_GroupVoice"), Style = SupportStyle("NxValueStyle"), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
        // A null display key switches the description to the no-key text; otherwise the key's
        // display form is inserted into the description.
        var captured = VoiceRules.DisplayGroupKey(App.Settings.GroupPushToTalkKey);
        content.Children.Add(GroupsHelp(captured is null ? Loc.T("Ov_Groups_GroupVoiceNoKey") : Loc.F("Ov_Groups_GroupVoiceDesc", captured), 2));
        // An extra line appears when the server limits group voice to players of the same species.
        if (rules.SameSpeciesVoiceOnly)
            content.Children.Add(GroupsHelp(Loc.T("Ov_Groups_GroupVoiceSameSpecies"), 2));

        CheckBox? checkBox = null;
        checkBox = new CheckBox
        {
            Style = SupportStyle("NxSwitchRowStyle"),
            Margin = new Thickness(0),
            Content = content,
            IsChecked = me?.GroupVoiceEnabled ?? true,
            IsEnabled = me is not null
        };
        AutomationProperties.SetAutomationId(checkBox, "GroupsVoiceSwitch");
        AutomationProperties.SetName(checkBox, Loc.T("Ov_Groups_GroupVoice"));
        // The handler passes the checkbox itself and a callback that starts FetchGroupsAsync(true)
        // without awaiting it, discarding the returned task.
        checkBox.Click += async (_, _) => await ToggleGroupVoiceAsync(checkBox, () => _ = FetchGroupsAsync(true));

        // The divider lines above and below set the voice switch apart from the header and the
        // member list.
        return new Border
        {
            BorderBrush = SupportBrush("NxDivider"),
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(0, 8, 0, 8),
            Margin = new Thickness(0, 12, 0, 0),
            Child = checkBox
        };
    }
}
