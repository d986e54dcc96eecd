/*
 * Builds the overlay's groups tab as a WPF element tree rebuilt from code, and handles the player
 * search and disbanding a group. RenderGroupsTab folds every input that affects the layout into
 * one signature string. When that string and the attached root are unchanged, it only refreshes
 * countdowns and voice indicators in place; otherwise it rebuilds the page and restores keyboard
 * focus. The search box feeds a one-shot debounce timer, while Enter searches at once. Results are
 * stored with a timestamp, dropped once they age out, and ignored if the box text changed during
 * the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// Returns without doing anything when no group is loaded or the player declines the
    /// confirmation, whose message names the group through GroupsPresentation.DisplayName. The API
    /// call and the success text go to RunGroupsActionAsync as lambdas. The success text ignores
    /// the call's result, and CancellationToken.None means the call cannot be cancelled.
    /// </summary>
    private async Task DisbandGroupAsync()
    {
        if (_groups?.Group is not { } group)
        {
            return;
        }
        if (!ConfirmGroups(Loc.T("Ov_Groups_Disband"), Loc.F("Ov_Groups_DisbandConfirm", GroupsPresentation.DisplayName(group)), Loc.T("Ov_Groups_Disband")))
        {
            return;
        }
        await RunGroupsActionAsync(api => api.DisbandGroupAsync(CancellationToken.None), _ => Loc.T("Ov_Groups_Done_Disbanded"));
    }

    /// <summary>
    /// Creates the box lazily and caches it in _groupsSearchBox, so its handlers are attached only
    /// once and the same instance survives page rebuilds. RenderGroupsTab relies on that identity
    /// when it gives focus back to this box.
    /// </summary>
    private TextBox GroupsSearchBox()
    {
        if (_groupsSearchBox is not null)
        {
            return _groupsSearchBox;
        }

        _groupsSearchBox = new TextBox
        {
            Style = SupportStyle("NxInputStyle"),
            MaxLength = 48,
            Height = 26,
            FontSize = 12,
            Padding = new Thickness(28, 0, 8, 0),
        };
        AutomationProperties.SetAutomationId(_groupsSearchBox, "GroupsSearchBox");
        AutomationProperties.SetName(_groupsSearchBox, Loc.T("Ov_Groups_SearchTitle"));
        _groupsSearchBox.TextChanged += (_, _) => OnGroupsSearchTextChanged();
        // Escape clears the text, which raises TextChanged and so resets the search state through
        // OnGroupsSearchTextChanged. Return stops any pending debounce first, so the timer cannot
        // fire a second search for the same text, then starts the search without awaiting it.
        _groupsSearchBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                _groupsSearchBox.Text = "";
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                _groupsSearchTimer?.Stop();
                _ = SearchGroupPlayersAsync();
                e.Handled = true;
            }
        };
        return _groupsSearchBox;
    }

    /// <summary>
    /// Each text change restarts the debounce: the timer is created on first use, stopped, then
    /// started again, so a search runs only after GroupsSearchDebounce of quiet typing. Text that
    /// SearchAllowed rejects clears results, query and error code. A forced re-render happens only
    /// if results or an error were actually visible, which avoids a rebuild on every keystroke of
    /// too-short input.
    /// </summary>
    private void OnGroupsSearchTextChanged()
    {
        _groupsSearchTimer ??= CreateGroupsSearchTimer();
        _groupsSearchTimer.Stop();
        if (!GroupsPresentation.SearchAllowed(_groupsSearchBox?.Text ?? ""))
        {
            var changed = _groupsSearchResults is not null || _groupsSearchErrorCode is not null;
            _groupsSearchResults = null;
            _groupsSearchQuery = null;
            _groupsSearchErrorCode = null;
            if (changed)
            {
                RenderGroupsSurfaces(force: true);
            }
            return;
        }
        _groupsSearchTimer.Start();
    }

    private DispatcherTimer CreateGroupsSearchTimer()
    {
        var timer = new DispatcherTimer
        {
            Interval = GroupsSearchDebounce,
        };
        // Stopping inside Tick makes the timer one-shot, so it fires once per Start rather than
        // repeating every interval.
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            await SearchGroupPlayersAsync();
        };
        return timer;
    }

    /// <summary>
    /// The query is trimmed before the SearchAllowed check, so surrounding spaces never count
    /// toward it. Setting _groupsSearching and forcing a render before the await lets the busy
    /// state show while the request is in flight.
    /// </summary>
    private async Task SearchGroupPlayersAsync()
    {
        var query = _groupsSearchBox?.Text.Trim() ?? "";
        if (!GroupsPresentation.SearchAllowed(query))
        {
            return;
        }
        if (App.AlvefenApi is not { } api) return;
        _groupsSearching = true;
        RenderGroupsSurfaces(force: true);
        var result = await api.SearchGroupPlayersAsync(query, CancellationToken.None);
        // If the box text changed while the request ran, the method returns before clearing
        // _groupsSearching or storing anything. This keeps an answer for older text from
        // overwriting state that belongs to the current text.
        if ((_groupsSearchBox?.Text.Trim() ?? "") != query)
        {
            return;
        }
        _groupsSearching = false;
        // On success the query, players and timestamp are kept together and any earlier error is
        // cleared. On failure the results are dropped and the error code is recorded, with
        // "unknown" when the error carries no code.
        if (result.Ok && result.Value is not null)
        {
            _groupsSearchQuery = query;
            _groupsSearchResults = result.Value.Players;
            _groupsSearchAt = DateTime.UtcNow;
            _groupsSearchErrorCode = null;
        }
        else
        {
            _groupsSearchResults = null;
            _groupsSearchQuery = null;
            _groupsSearchErrorCode = result.Error?.Code ?? "unknown";
        }
        RenderGroupsSurfaces(force: true);
    }

    /// <summary>
    /// Results expire GroupsSearchMaxAge after _groupsSearchAt. Expiry is only noticed when a
    /// render calls this method, and it clears results and query but leaves _groupsSearchErrorCode
    /// alone.
    /// </summary>
    private IReadOnlyList<PlayerGroupSearchResultDto>? CurrentGroupsSearchResults()
    {
        if (_groupsSearchResults is null)
        {
            return null;
        }
        if (DateTime.UtcNow - _groupsSearchAt < GroupsSearchMaxAge)
        {
            return _groupsSearchResults;
        }
        _groupsSearchResults = null;
        _groupsSearchQuery = null;
        return null;
    }

    private int GroupsColumns()
    {
        // MainScroll's width is used once it has been laid out; while its ActualWidth is still 0,
        // CenterPanel's width stands in. For example, a 600 px scroll viewer asks
        // GroupsPresentation.Columns about 576 px.
        var width = MainScroll.ActualWidth > 0 ? MainScroll.ActualWidth : CenterPanel.ActualWidth;
        return GroupsPresentation.Columns(width - 24);
    }

    private void RenderGroupsTab()
    {
        var now = DateTimeOffset.UtcNow;
        var columns = GroupsColumns();
        var status = CurrentGroupsStatus();
        var search = CurrentGroupsSearchResults();
        // Every value that changes what the page shows goes into this string. Search hits are
        // encoded per player as ref, name, in-group and invited flags, with "-" for no results.
        // The open invite and outgoing counts use the same now as the render, so an invite that
        // expires changes a count and forces a rebuild. Language and expanded view are included so
        // switching either one rebuilds the page.
        var signature = string.Join("#",
            GroupsPresentation.Signature(_groups),
            _groupsError?.Code,
            IsGroupsFeatureUsable(),
            status,
            _groupsStatusIsError,
            _groupsCreateOpen,
            _groupsEditOpen,
            _groupsSearching,
            _groupsSearchErrorCode,
            search is null ? "-" : string.Join(",", search.Select(p => $"{p.PlayerRef}:{p.Name}:{p.InGroup}:{p.Invited}")),
            GroupsPresentation.OpenInvites(_groups, now).Count,
            GroupsPresentation.OpenOutgoing(_groups?.Group, now).Count,
            columns,
            Loc.Language,
            IsExpandedView);
        // The rebuild is skipped only when the signature matches and the old root is still inside
        // ContentRoot. Another tab may have replaced ContentRoot's children, in which case the
        // root has to be rebuilt even though the signature is the same.
        if (signature == _groupsSignature && _groupsRoot is not null && ContentRoot.Children.Contains(_groupsRoot))
        {
            UpdateGroupsCountdowns(now);
            UpdateGroupsVoiceIndicators();
            return;
        }
        _groupsSignature = signature;
        // Focus is captured before the tree is cleared: the focused element, and its automation id
        // only if it lies inside ContentRoot.
        var focusedElement = Keyboard.FocusedElement as FrameworkElement;
        var focusedId = focusedElement is not null && ContentRoot.IsAncestorOf(focusedElement)
            ? AutomationProperties.GetAutomationId(focusedElement) : null;
        // The countdown and voice-row registries point into the old tree, so they are emptied
        // together with it before the new elements are built.
        ContentRoot.Children.Clear();
        _groupsCountdowns.Clear();
        _groupsVoiceRows.Clear();

        var root = new StackPanel { Margin = new Thickness(4, 2, 4, WidgetStackGap) };
        _groupsRoot = root;
        AutomationProperties.SetAutomationId(root, "GroupsPage");
        root.Children.Add(GroupsHeader());
        if (status is not null)
        {
            var statusLabel = new TextBlock
            {
                Text = status,
                Style = SupportStyle("NxSecondaryStyle"),
                Foreground = SupportBrush(_groupsStatusIsError ? "NxWarning" : "NxSuccess"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 0, 4, 8),
            };
            AutomationProperties.SetAutomationId(statusLabel, "GroupsStatus");
            // A polite live region lets screen readers announce a new status message without
            // interrupting current speech.
            AutomationProperties.SetLiveSetting(statusLabel, AutomationLiveSetting.Polite);
            root.Children.Add(statusLabel);
        }

        // Three exclusive states: feature unavailable, data not yet loaded (shown as a load error
        // with retry, or as loading), and the loaded body.
        if (!IsGroupsFeatureUsable())
        {
            root.Children.Add(GroupsStateCard("Ov_Groups_FeatureOff", null, false, "GroupsState_FeatureOff"));
        }
        else if (_groups is null)
        {
            root.Children.Add(_groupsError is not null
                ? GroupsStateCard("Ov_Groups_LoadFailed", GroupsPresentation.ErrorText(_groupsError.Code), true, "GroupsState_Error")
                : GroupsStateCard("Ov_Groups_Loading", null, false, "GroupsState_Loading"));
        }
        else
        {
            root.Children.Add(GroupsBody(_groups, columns, now, search));
        }
        ContentRoot.Children.Add(root);
        UpdateGroupsVoiceIndicators();

        // The cached search box and the create and edit fields are the same instances after a
        // rebuild, so the box that had focus gets it back with the caret at the end. Input
        // priority defers this until the dispatcher's pending render and loaded work has run,
        // after the new tree is attached.
        if (focusedElement is TextBox box && (box == _groupsSearchBox || box == _groupsCreateName
            || box == _groupsCreateDescription || box == _groupsEditName || box == _groupsEditDescription))
        {
            Dispatcher.BeginInvoke(() =>
            {
                box.Focus();
                box.CaretIndex = box.Text.Length;
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
        else if (!string.IsNullOrEmpty(focusedId))
        {
            // Any other focused element was replaced by the rebuild, so its successor is looked up
            // by the same automation id. This only works because the builders assign stable ids.
            Dispatcher.BeginInvoke(() =>
            {
                if (QuestsLikeFind(ContentRoot, focusedId) is { } target)
                {
                    target.Focus();
                }
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk of the logical tree that returns the first focusable, enabled
    /// element with the id, or null if there is none. A matching but disabled or unfocusable
    /// element is skipped and its children are still searched. Template parts are not in the
    /// logical tree, so they are never found.
    /// </summary>
    private static UIElement? QuestsLikeFind(DependencyObject root, string automationId)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is UIElement element && element.Focusable && element.IsEnabled
                && AutomationProperties.GetAutomationId(child) == automationId)
            {
                return element;
            }
            if (QuestsLikeFind(child, automationId) is { } nested)
            {
                return nested;
            }
        }
        return null;
    }

    private FrameworkElement GroupsHeader()
    {
        var title = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = Loc.T("Ov_Groups_Title"), Style = SupportStyle("NxPageTitleStyle"), TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = Loc.T("Ov_Groups_Subtitle"), Style = SupportStyle("NxSecondaryStyle"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) },
            },
        };
        // The title takes the star column and the refresh button the auto column, so a long title
        // is trimmed instead of pushing the button out.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(title);
        // Refresh is offered only once the feature is usable and data has loaded, and it is
        // disabled while a fetch is running. Loading and error states rely on the retry card
        // instead.
        if (IsGroupsFeatureUsable() && _groups is not null)
        {
            var refresh = new Button
            {
                Content = Loc.T("Ov_Groups_Refresh"),
                Style = SupportStyle("NxSecondaryButtonStyle"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                IsEnabled = !_groupsFetching,
            };
            AutomationProperties.SetAutomationId(refresh, "GroupsRefresh");
            refresh.Click += (_, _) => _ = ReloadGroupsAsync();
            Grid.SetColumn(refresh, 1);
            grid.Children.Add(refresh);
        }
        return grid;
    }

    /// <summary>
    /// The retry flag does two jobs: it colours the title as a warning and adds a Retry button that
    /// calls ReloadGroupsAsync.
    /// </summary>
    private FrameworkElement GroupsStateCard(string titleKey, string? body, bool retry, string automationId)
    {
        var stack = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = Loc.T(titleKey),
                    Style = SupportStyle("NxSectionTitleStyle"),
                    Foreground = SupportBrush(retry ? "NxWarning" : "NxTextPrimary"),
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };
        if (body is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = body,
                Style = SupportStyle("NxBodyStyle"),
                Foreground = SupportBrush("NxTextMuted"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
        }
        if (retry)
        {
            var button = GroupsButton(Loc.T("Ov_Groups_Retry"), "NxSecondaryButtonStyle", "GroupsRetry", ReloadGroupsAsync);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(button);
        }
        var card = GroupsCard(stack, automationId);
        // In the compact view this padding overrides the 12 px that GroupsCard sets.
        if (!IsExpandedView)
        {
            card.Padding = new Thickness(WidgetStackGap);
        }
        return card;
    }

    private FrameworkElement GroupsBody(PlayerGroupStateDto state, int columns, DateTimeOffset now, IReadOnlyList<PlayerGroupSearchResultDto>? search)
    {
        var permissions = GroupsPresentation.PermissionsOf(state);
        var primary = new List<FrameworkElement>();
        var secondary = new List<FrameworkElement>();
        // Without a group, any open invites lead the primary column, followed by the no-group
        // card. The search card appears only if allowed, otherwise the invites-disabled note.
        if (state.Group is not { } group)
        {
            var incoming = GroupsPresentation.OpenInvites(state, now);
            if (incoming.Count > 0)
            {
                primary.Add(GroupsIncomingCard(incoming, now));
            }
            primary.Add(GroupsNoGroupCard(state));
            if (permissions.CanSearch)
            {
                secondary.Add(GroupsSearchCard(null, search));
            }
            else if (permissions.InvitesDisabled)
            {
                secondary.Add(GroupsNoteCard(Loc.T("Ov_Groups_InvitesDisabled"), "GroupsNote_InvitesDisabled"));
            }
        }
        else
        {
            primary.Add(GroupsGroupCard(group, state.Rules, permissions));
            // Only one of these notes appears, in priority order: search card, invites disabled,
            // leader-only invites, group full. The full check uses >=, so a group at exactly
            // MaxMembers counts as full.
            if (permissions.CanSearch)
            {
                secondary.Add(GroupsSearchCard(group, search));
            }
            else if (permissions.InvitesDisabled)
            {
                secondary.Add(GroupsNoteCard(Loc.T("Ov_Groups_InvitesDisabled"), "GroupsNote_InvitesDisabled"));
            }
            else if (permissions.InviteLeaderOnly)
            {
                secondary.Add(GroupsNoteCard(Loc.T("Ov_Groups_InviteOnlyLeader"), "GroupsNote_LeaderOnly"));
            }
            else if (group.Members.Count >= group.MaxMembers)
            {
                secondary.Add(GroupsNoteCard(Loc.T("Ov_Groups_Error_GroupFull"), "GroupsNote_Full"));
            }
            var outgoing = GroupsPresentation.OpenOutgoing(group, now);
            if (outgoing.Count > 0)
            {
                secondary.Add(GroupsOutgoingCard(group, outgoing, now));
            }
            if (permissions.CanEditSettings)
            {
                secondary.Add(GroupsSettingsCard(group, state.Rules));
            }
            // The actions card is always the last secondary card while in a group.
            secondary.Add(GroupsActionsCard(permissions));
        }

        var body = new StackPanel();
        // Stale data survives a failed refresh; the banner names it as such.
        if (_groupsError is not null)
        {
            body.Children.Add(new TextBlock
            {
                Text = Loc.T("Ov_Groups_RefreshFailed"),
                Style = SupportStyle("NxSecondaryStyle"),
                Foreground = SupportBrush("NxWarning"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 0, 4, 8),
            });
        }
        // Below two columns, primary cards are stacked above secondary ones. Any larger count
        // still uses just two grid columns in a 1.15 to 1 ratio; for example, 430 px splits into
        // 230 and 200.
        if (columns < 2)
        {
            foreach (var element in primary.Concat(secondary))
            {
                body.Children.Add(element);
            }
            return body;
        }
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var first = new StackPanel();
        foreach (var element in primary)
        {
            first.Children.Add(element);
        }
        var second = new StackPanel();
        foreach (var element in secondary)
        {
            second.Children.Add(element);
        }
        Grid.SetColumn(second, 1);
        grid.Children.Add(first);
        grid.Children.Add(second);
        body.Children.Add(grid);
        return body;
    }

    /// <summary>
    /// The compact view uses the surface style with its own padding and margin, while the expanded
    /// view leaves spacing to NxExpandedCardStyle. The accessible name is set only when a name is
    /// passed.
    /// </summary>
    private Border GroupsCard(UIElement content, string automationId, string? name = null)
    {
        Border card;
        if (!IsExpandedView)
        {
            card = new Border { Style = SupportStyle("NxContentSurfaceStyle"), Padding = new Thickness(12), Margin = new Thickness(4), Child = content };
        }
        else
        {
            card = new Border { Style = SupportStyle("NxExpandedCardStyle"), Child = content };
        }
        AutomationProperties.SetAutomationId(card, automationId);
        if (name is not null)
        {
            AutomationProperties.SetName(card, name);
        }
        return card;
    }

    private TextBlock GroupsCaption(string text, double top = 0)
    {
        return new TextBlock
        {
            Text = text.ToUpper(Loc.Culture),
            Style = SupportStyle("NxCaptionStyle"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, top, 0, 8),
        };
    }

    private TextBlock GroupsHelp(string text, double top = 4)
    {
        return new TextBlock { Text = text, Style = SupportStyle("NxHelpStyle"), Margin = new Thickness(0, top, 0, 0) };
    }

    /// <summary>
    /// The tooltip repeats the text so a label cut off by trimming can still be read. The small
    /// variant shrinks height, font and horizontal padding together.
    /// </summary>
    private Button GroupsButton(string text, string style, string automationId, Func<Task> action, bool small = false)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis },
            Style = SupportStyle(style),
            Height = small ? 24 : 28,
            FontSize = small ? 11 : 12,
            Padding = new Thickness(small ? 8 : 12, 0, small ? 8 : 12, 0),
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = text,
        };
        AutomationProperties.SetAutomationId(button, automationId);
        AutomationProperties.SetName(button, text);
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Muted and secondary foregrounds get a strong border instead of a border in their own faint
    /// colour. A null background leaves the chip transparent.
    /// </summary>
    private Border GroupsChip(string text, string foreground, string? background)
    {
        return new Border
        {
            Style = SupportStyle("NxBadgeStyle"),
            BorderBrush = SupportBrush(foreground is "NxTextMuted" or "NxTextSecondary" ? "NxBorderStrong" : foreground),
            Background = background is null ? Brushes.Transparent : SupportBrush(background),
            Padding = new Thickness(6, 0, 6, 1),
            Child = new TextBlock
            {
                Text = text,
                Foreground = SupportBrush(foreground),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };
    }

    private Border GroupsNoteCard(string text, string automationId)
    {
        var label = new TextBlock
        {
            Text = text,
            Style = SupportStyle("NxBodyStyle"),
            Foreground = SupportBrush("NxTextMuted"),
            TextWrapping = TextWrapping.Wrap,
        };
        return GroupsCard(label, automationId);
    }

    /// <summary>
    /// The circle's corner radius is half the size, and the monogram font is 0.43 of it, so 28 px
    /// gives about 12 px. A null online value draws no status dot. The dot's stroke uses the
    /// surrounding surface colour, which makes it look cut into the circle's edge.
    /// </summary>
    private FrameworkElement GroupsAvatar(string name, bool? online, double size = 28)
    {
        var grid = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(size / 2),
            Background = SupportBrush("NxCardBackgroundAlt"),
            BorderBrush = SupportBrush("NxBorderStrong"),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = GroupsPresentation.Monogram(name),
                FontSize = size * 0.43,
                FontWeight = FontWeights.SemiBold,
                Foreground = SupportBrush("NxTextSecondary"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        if (online is bool isOnline)
        {
            grid.Children.Add(new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = SupportBrush(isOnline ? "NxSuccess" : "NxOffline"),
                Stroke = SupportBrush(IsExpandedView ? "NxExpandedTile" : "NxSurfaceBackground"),
                StrokeThickness = 2,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -1, -1),
                ToolTip = Loc.T(isOnline ? "Ov_Groups_Online" : "Ov_Groups_Offline"),
            });
        }
        return grid;
    }
}
