/*
 * Builds the overlay's quests tab as a tree of WPF elements and places it in ContentRoot.
 * RenderQuestsTab first reduces everything that affects the view to a signature string, and it
 * skips the rebuild when that signature is unchanged and its previous root is still displayed.
 * Otherwise it builds a header, then either a single state card or a pool notice followed by one
 * collapsible group per period, each laying out quest cards in a grid. Group toggles edit
 * _questGroupsCollapsed and call RenderQuestsTab again, while the refresh and retry buttons call
 * RefreshQuestsNowAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    private void RenderQuestsTab()
    {
        // The time is captured once so every group summary, ordering and card in one render is
        // computed against the same instant.
        var now = DateTimeOffset.UtcNow;
        // The stored error is passed only when there is no quest data, so a failed refresh over
        // earlier data still gets its state from the data; the warning line further down reports
        // that case instead.
        var state = QuestPresentation.StateOf(_quests, _quests is null ? _questsError : null);
        // The column count is part of the signature, so a layout change that alters it forces a
        // rebuild.
        var columns = QuestColumns();
        // The collapsed set is sorted ordinally so its iteration order cannot change the
        // signature. The hour-precision UTC stamp makes the signature change at each hour boundary
        // even with identical data, e.g. 13:59 gives "…13" and 14:00 gives "…14", forcing a
        // rebuild.
        var signature = $"{state}#{_questsError?.Code}#{columns}#{string.Join(",", _questGroupsCollapsed.Order(StringComparer.Ordinal))}" +
            $"#{Loc.Language}#{now:yyyyMMddHH}#{(_quests is null ? "" : string.Join("|", _quests.Quests.Select(QuestSignature)))}";
        // The Contains check matters when other content has replaced ContentRoot's children: the
        // same signature then still leads to a rebuild.
        if (signature == _questsSignature && _questsRoot is not null &&
            ContentRoot.Children.Contains(_questsRoot))
        {
            return;
        }

        // The signature is stored before building, and ContentRoot is cleared so the new root is
        // its only child.
        _questsSignature = signature;
        ContentRoot.Children.Clear();

        // The bottom margin uses WidgetStackGap, the same value that pads the state card
        // vertically.
        var root = new StackPanel { Margin = new Thickness(4, 2, 4, WidgetStackGap) };
        AutomationProperties.SetAutomationId(root, "QuestsPage");
        root.Children.Add(QuestsHeader(state));
        // Any state other than Ready shows only the header and an explanatory card; no pool notice
        // or groups are built.
        if (state != QuestPresentation.ViewState.Ready)
        {
            root.Children.Add(QuestStateCard(state));
            _questsRoot = root;
            ContentRoot.Children.Add(root);
            return;
        }

        // Reaching here with an error means quests are available but the latest refresh failed, so
        // a warning line is shown above the still-visible data.
        if (_questsError is not null)
        {
            root.Children.Add(new TextBlock
            {
                Text = Loc.T("Quest_RefreshFailed"),
                Style = SupportStyle("NxSecondaryStyle"),
                Foreground = SupportBrush("NxWarning"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            });
        }

        root.Children.Add(QuestPoolNotice());
        // Each period/quest-list pair from Group becomes one collapsible section, in the order
        // Group returns them.
        var gridDefined = QuestProgressModel.Group(_quests!.Quests);
        foreach (var (period, quests) in gridDefined)
        {
            root.Children.Add(QuestGroup(period, quests, columns, now));
        }

        _questsRoot = root;
        ContentRoot.Children.Add(root);
    }

    private FrameworkElement QuestsHeader(QuestPresentation.ViewState state)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labels = new StackPanel();
        labels.Children.Add(new TextBlock
        {
            Text = Loc.T("Quest_Title"),
            Style = SupportStyle("NxPageTitleStyle"),
        });
        labels.Children.Add(new TextBlock
        {
            Text = Loc.T("Quest_Subtitle"),
            Style = SupportStyle("NxSecondaryStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        });
        grid.Children.Add(labels);
        // The refresh button is omitted while loading and when login is required, and is disabled
        // whenever _questsFetching is true at build time.
        if (state is not (QuestPresentation.ViewState.Loading or QuestPresentation.ViewState.LoginRequired))
        {
            var refresh = new Button
            {
                Content = Loc.T("Quest_Refresh"),
                Style = SupportStyle("NxSecondaryButtonStyle"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                IsEnabled = !_questsFetching,
            };
            AutomationProperties.SetAutomationId(refresh, "QuestsRefresh");
            // The handler is an async lambda, so the click returns at the first await while the
            // refresh continues.
            refresh.Click += async (_, _) => await RefreshQuestsNowAsync();
            Grid.SetColumn(refresh, 1);
            grid.Children.Add(refresh);
        }

        return grid;
    }

    private FrameworkElement QuestPoolNotice()
    {
        var copy = new StackPanel();
        copy.Children.Add(new TextBlock
        {
            Text = Loc.T("Quest_PoolNoticeTitle"),
            Style = SupportStyle("NxValueStyle"),
            FontSize = 13,
            Foreground = SupportBrush("NxWarning"),
            TextWrapping = TextWrapping.Wrap,
        });
        copy.Children.Add(new TextBlock
        {
            Text = Loc.T("Quest_PoolHint"),
            Style = SupportStyle("NxSecondaryStyle"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
        });
        var panel = new Border
        {
            Style = SupportStyle("NxContentSurfaceStyle"),
            BorderBrush = SupportBrush("NxWarning"),
            Padding = new Thickness(12, 8, 12, 9),
            Margin = new Thickness(3, 0, 3, 10),
            Child = copy,
        };
        AutomationProperties.SetAutomationId(panel, "QuestsPoolNotice");
        // The accessible name and help text repeat the visible title and hint so screen readers
        // announce the same notice.
        AutomationProperties.SetName(panel, Loc.T("Quest_PoolNoticeTitle"));
        AutomationProperties.SetHelpText(panel, Loc.T("Quest_PoolHint"));
        return panel;
    }

    private FrameworkElement QuestStateCard(QuestPresentation.ViewState state)
    {
        // StateTextKeys supplies localisation keys, not text; both are resolved through Loc.T
        // below.
        var (titleKey, bodyKey) = QuestPresentation.StateTextKeys(state);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = Loc.T(titleKey),
            Style = SupportStyle("NxSectionTitleStyle"),
            Foreground = SupportBrush(state != QuestPresentation.ViewState.Error ? "NxTextPrimary" : "NxWarning"),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.T(bodyKey),
            Style = SupportStyle("NxBodyStyle"),
            Foreground = SupportBrush("NxTextMuted"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        });
        // A retry button is added only for states CanRetry accepts, and it triggers the same
        // refresh as the header button.
        if (QuestPresentation.CanRetry(state))
        {
            var retry = new Button
            {
                Content = Loc.T("Quest_Retry"),
                Style = SupportStyle("NxSecondaryButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 12, 0, 0),
            };
            AutomationProperties.SetAutomationId(retry, "QuestsRetry");
            retry.Click += async (_, _) => await RefreshQuestsNowAsync();
            panel.Children.Add(retry);
        }

        var border = new Border
        {
            Style = SupportStyle("NxContentSurfaceStyle"),
            Padding = new Thickness(18, WidgetStackGap, 18, WidgetStackGap),
            Child = panel,
        };
        // The automation id embeds the enum name, e.g. QuestsState_Error, so each state card can
        // be located separately.
        AutomationProperties.SetAutomationId(border, $"QuestsState_{state}");
        return border;
    }

    private FrameworkElement QuestGroup(
        string period,
        IReadOnlyList<QuestDto> quests,
        int columns,
        DateTimeOffset now)
    {
        // Collapse state is read once here to choose glyph, tooltip, margin and whether cards are
        // built at all.
        var collapsed = _questGroupsCollapsed.Contains(period);
        // The bottom margin is 4 when collapsed; when expanded it takes the value of
        // PlayerMessagesLongPollSeconds.
        var block = new StackPanel { Margin = new Thickness(0, 0, 0, collapsed ? 4 : PlayerMessagesLongPollSeconds) };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The first header column holds a Segoe MDL2 Assets glyph, with a different glyph for
        // collapsed and expanded groups.
        header.Children.Add(new TextBlock
        {
            Text = collapsed ? "\uE76C" : "\uE70D",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Foreground = SupportBrush("NxAccent"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        var label = new TextBlock
        {
            Text = QuestPresentation.PeriodTitle(period),
            Style = SupportStyle("NxCaptionStyle"),
            Foreground = SupportBrush("NxAccent"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 1);
        header.Children.Add(label);
        var summary = new TextBlock
        {
            Text = QuestPresentation.GroupSummary(quests, now),
            Style = SupportStyle("NxSecondaryStyle"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(summary, 2);
        header.Children.Add(summary);
        // The whole header grid is the button's content, so a click anywhere on the title row
        // toggles the group.
        var toggle = new Button
        {
            Style = SupportStyle("NxRowButtonStyle"),
            Content = header,
            Padding = new Thickness(6, 5, 6, 5),
            Margin = new Thickness(0, 0, 0, 4),
            ToolTip = Loc.T(collapsed ? "Quest_GroupExpand" : "Quest_GroupCollapse"),
            FocusVisualStyle = (Style)FindResource(SystemParameters.FocusVisualStyleKey),
        };
        AutomationProperties.SetAutomationId(toggle, $"QuestGroup_{period}");
        // The accessible name combines period title, summary and the expand/collapse action,
        // matching the visible row plus tooltip.
        AutomationProperties.SetName(
            toggle,
            $"{QuestPresentation.PeriodTitle(period)} — {QuestPresentation.GroupSummary(quests, now)} — {Loc.T(collapsed ? "Quest_GroupExpand" : "Quest_GroupCollapse")}");
        toggle.Click += (_, _) =>
        {
            // The set is consulted again at click time rather than using the captured value, so
            // the toggle follows the set's current contents.
            if (_questGroupsCollapsed.Contains(period))
            {
                _questGroupsCollapsed.Remove(period);
            }
            else
            {
                _questGroupsCollapsed.Add(period);
            }

            // Changing the set changes the sorted collapsed part of the signature, so this call
            // always rebuilds the whole tab.
            RenderQuestsTab();
        };
        block.Children.Add(toggle);
        if (collapsed)
        {
            // Collapsed groups stop after the header; no card grid is created.
            return block;
        }

        // Cards fill the grid row by row. With 3 columns and 7 quests, indices 0–2 go to row 0,
        // 3–5 to row 1 and 6 to row 2 column 0, giving three auto-height rows. columns must be at
        // least 1, or i % columns throws DivideByZeroException.
        var grid = new Grid();
        for (var i = 0; i < columns; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        var ordered = QuestPresentation.Ordered(quests, now);
        for (var i = 0; i < ordered.Count; i++)
        {
            // A new auto-height row is added whenever a card starts a new row.
            if (i % columns == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var card = QuestCard(ordered[i], now);
            Grid.SetRow(card, i / columns);
            Grid.SetColumn(card, i % columns);
            grid.Children.Add(card);
        }

        block.Children.Add(grid);
        return block;
    }

    private Border QuestCard(QuestDto quest, DateTimeOffset now)
    {
        // The computed state drives the name colour, status chip, border brush and opacity of this
        // card.
        var state = QuestProgressModel.State(quest, now);
        var inner = new StackPanel();
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The name stays on one line and is cut with an ellipsis; claimed quests use the secondary
        // text brush.
        top.Children.Add(new TextBlock
        {
            Text = QuestPresentation.Name(quest),
            Style = SupportStyle("NxValueStyle"),
            FontSize = 13,
            Foreground = SupportBrush(state != QuestState.Claimed ? "NxTextPrimary" : "NxTextSecondary"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var chip = QuestStatusChip(state);
        chip.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(chip, 1);
        top.Children.Add(chip);
        inner.Children.Add(top);
        // The description line appears only when CompactDescription returns text; it is trimmed,
        // never wrapped.
        var compact = QuestPresentation.CompactDescription(quest);
        if (compact is not null)
        {
            inner.Children.Add(new TextBlock
            {
                Text = compact,
                Style = SupportStyle("NxSecondaryStyle"),
                FontSize = 11.5,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0),
            });
        }

        var footer = new Grid { Margin = new Thickness(0, 5, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var progressLabel = new TextBlock
        {
            Text = QuestPresentation.ProgressText(quest, now),
            Style = SupportStyle("NxSecondaryStyle"),
            FontSize = PlayerMapLabelSize,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // With a numeric fraction, the progress bar takes column 0 and the label sits to its right
        // in column 1.
        var fraction = QuestProgressModel.Fraction(quest, now);
        if (fraction is double value)
        {
            footer.Children.Add(QuestProgressBar(value, state));
            progressLabel.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(progressLabel, 1);
        }
        else
        {
            // Without a fraction the label spans both columns, left-aligned; if a current progress
            // value still exists, the neutral hint tooltip explains why no bar is shown.
            Grid.SetColumnSpan(progressLabel, 2);
            progressLabel.HorizontalAlignment = HorizontalAlignment.Left;
            if (QuestProgressModel.CurrentProgress(quest, now) is not null)
            {
                progressLabel.ToolTip = Loc.T("Quest_NeutralHint");
            }
        }
        footer.Children.Add(progressLabel);
        inner.Children.Add(footer);

        // Each reward string becomes its own badge, and the WrapPanel lets badges flow onto
        // further lines; no panel is added when the list is empty.
        var chips = QuestPresentation.RewardChips(quest);
        if (chips.Count > 0)
        {
            var rewards = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
            foreach (var rewardText in chips)
            {
                rewards.Children.Add(new Border
                {
                    Style = SupportStyle("NxBadgeStyle"),
                    BorderBrush = SupportBrush("NxBorderStrong"),
                    Background = SupportBrush("NxCardBackgroundAlt"),
                    Margin = new Thickness(0, 1, 4, 0),
                    Padding = new Thickness(5, 0, 5, 1),
                    Child = new TextBlock
                    {
                        Text = rewardText,
                        Foreground = SupportBrush("NxTextSecondary"),
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                    },
                });
            }

            inner.Children.Add(rewards);
        }

        // The details text is computed once and used for both the tooltip and the automation help
        // text.
        var details = QuestPresentation.Details(quest, now);
        // The border brush is strong for Open, success for Completed and subtle for anything else;
        // claimed cards are dimmed to StorageScenePictureOpacity. The card is focusable so the
        // keyboard can reach it.
        var card = new Border
        {
            Style = SupportStyle("NxContentSurfaceStyle"),
            Padding = new Thickness(PlayerMapLabelSize, 8, PlayerMapLabelSize, 8),
            Margin = new Thickness(3),
            BorderBrush = SupportBrush(state switch
            {
                QuestState.Open => "NxBorderStrong",
                QuestState.Completed => "NxSuccess",
                _ => "NxBorderSubtle",
            }),
            Opacity = state == QuestState.Claimed ? StorageScenePictureOpacity : 1.0,
            Child = inner,
            ToolTip = new ToolTip
            {
                Content = new TextBlock
                {
                    Text = details,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 360,
                },
            },
            Focusable = true,
        };
        // The tooltip stays up for 30000 ms (30 seconds) to leave time to read longer details.
        ToolTipService.SetShowDuration(card, 30000);
        // The automation id is built from the quest id, and the accessible name reuses the
        // displayed quest name.
        AutomationProperties.SetAutomationId(card, $"Quest_{quest.Id}");
        AutomationProperties.SetName(card, QuestPresentation.Name(quest));
        AutomationProperties.SetHelpText(card, details);
        return card;
    }
}
