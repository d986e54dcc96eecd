using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    /// <summary>
    /// Publishes the staff mirror before reporting when a page was read. TryPublishStaffMirrorAsync
    /// swallows publish failures, so they cannot stop the report. The report's acknowledgement only
    /// selects which log line is written; the user sees nothing either way.
    /// </summary>
    private async Task ReportIngameAdminAsync(string memberId, IngameAdminResultDto result, AldaDexStaffPageState? lastRead, CancellationToken ct)
    {
        if (lastRead is not null)
        {
            await TryPublishStaffMirrorAsync(lastRead);
        }

        var ack = await _api.ReportIngameAdminResultAsync(memberId, result, ct);
        LogAdminStaff(ack.Ok
            ? "INGAME-ADMIN reported outcome=" + result.Outcome
            : "INGAME-ADMIN report failed outcome=" + result.Outcome + " error=" + (ack.Error?.Code ?? "-"));
    }

    /// <summary>
    /// Lets the caller continue whatever happens: cancellation is ignored and any other exception
    /// is logged by type name only.
    /// </summary>
    private async Task TryPublishStaffMirrorAsync(AldaDexStaffPageState page)
    {
        try
        {
            await PublishStaffMirrorAsync(page);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogAdminStaff("STAFF-MIRROR publish failed " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Keeps the expander's open state in _ingameAdminMigrationOpen so it survives re-renders. A
    /// panel rendered already open loads immediately, and every later Expanded event reloads,
    /// clearing the body first.
    /// </summary>
    private void RenderIngameAdminMigration()
    {
        if (_context!.IsServerOwner == false)
        {
            return;
        }

        var body = new StackPanel();
        var expander = new Expander
        {
            Header = IngameAdminTexts.MigrationTitle,
            Content = body,
            IsExpanded = _ingameAdminMigrationOpen,
            Margin = new Thickness(0, S5, 0, 0)
        };
        expander.Expanded += (_, _) =>
        {
            _ingameAdminMigrationOpen = true;
            // Fire-and-forget: the returned task is discarded, so nothing here observes its
            // exceptions.
            _ = LoadIngameAdminMigrationAsync(body);
        };
        expander.Collapsed += (_, _) => _ingameAdminMigrationOpen = false;
        CurrentTarget.Children.Add(expander);

        if (_ingameAdminMigrationOpen)
        {
            _ = LoadIngameAdminMigrationAsync(body);
        }
    }

    /// <summary>
    /// Pushing body onto _cardTargets makes LoadingRows, Help, Hint and the table helpers write
    /// into the expander instead of the page. Popping in finally keeps the stack balanced even when
    /// a helper throws.
    /// </summary>
    private async Task LoadIngameAdminMigrationAsync(StackPanel body)
    {
        body.Children.Clear();
        _cardTargets.Push(body);
        try
        {
            LoadingRows(2, 38);
        }
        finally
        {
            _cardTargets.Pop();
        }

        var result = await _api.GetIngameAdminMigrationAsync(_closed.Token);
        // The await may finish after the window closed or the user left the Team tab, and drawing
        // then would fill a panel that is no longer current. In that case the body keeps its
        // loading placeholders.
        if (_closed.IsCancellationRequested || _tab != "Team")
        {
            return;
        }

        body.Children.Clear();
        _cardTargets.Push(body);
        try
        {
            Help(IngameAdminTexts.MigrationHelp);
            // A null Value marks a failed read; the message comes from result.Error, or from
            // MigrationFailed when the error carries nothing usable.
            var migration = result.Value;
            if (migration is null)
            {
                InlineError(AdminText.ApiError(result.Error, IngameAdminTexts.MigrationFailed));
                return;
            }

            if (migration.GameIniNote is { } note)
            {
                Hint(IngameAdminTexts.GameIniNote(note));
            }

            if (migration.Entries.Count == 0)
            {
                Hint(IngameAdminTexts.MigrationEmpty);
                return;
            }

            var columns = new (string Label, GridLength Width)[]
            {
                ("SteamID", new GridLength(90)),
                (IngameAdminTexts.ColMember, new GridLength(1.3, GridUnitType.Star)),
                ("AldaDex", new GridLength(110)),
                (IngameAdminTexts.ColRecommendation, new GridLength(1.6, GridUnitType.Star)),
            };
            TableHeader(columns);
            foreach (var entry in migration.Entries)
            {
                // A permission grant takes priority; otherwise the nullable flag maps true to Yes,
                // false to No and null to Unknown. Example: AldaDexViaPerms false with
                // AldaDexIngameAdmin null shows Unknown.
                var profile = entry.AldaDexViaPerms
                    ? Loc.T("AdminUi_Ingame_YesViaPermission")
                    : entry.AldaDexIngameAdmin switch
                    {
                        true => AdminText.Yes,
                        false => AdminText.No,
                        _ => Loc.T("AdminUi_Ingame_Unknown")
                    };
                // True in exactly the case that produced the Unknown text. It is passed as the
                // last Cell argument, the same flag the member column sets when no member name
                // exists.
                var unknown = !entry.AldaDexViaPerms && entry.AldaDexIngameAdmin is null;
                TableRow(columns, new UIElement[]
                {
                    Cell(entry.SteamIdHint, false, true, false),
                    Cell(entry.MemberName ?? IngameAdminTexts.NotInTeam, entry.MemberName is not null, false, entry.MemberName is null),
                    Cell(profile, false, false, unknown),
                    Cell(IngameAdminTexts.Recommendation(entry.Recommendation), false, false, false)
                });
            }
        }
        finally
        {
            _cardTargets.Pop();
        }
    }

    /// <summary>
    /// Owner mode allows manual management even when CanManageIngameAdmins is false.
    /// </summary>
    private bool CanManageManualIngameAdmins => _ownerMode || CanManageIngameAdmins;

    /// <summary>
    /// Starts the request at once and captures the current version, so the caller can await other
    /// work and apply the result later. Read is null when the user may not manage the list.
    /// </summary>
    private (Task<ApiResult<IngameAdminManualListDto>>? Read, int Version) StartIngameAdminManualRead()
        => (CanManageManualIngameAdmins ? _api.GetIngameAdminManualAsync(_closed.Token) : null, _ingameAdminManualVersion);

    /// <summary>
    /// Turns the started read into a list/error pair. On success the list is kept and the error is
    /// null. A null Value gives the server error, or overlay_invalid_response when the server sent
    /// none. Any non-cancellation exception gives overlay_network, while cancellation propagates.
    /// With no read started both stay null, which makes RenderIngameAdminManual skip the card.
    /// </summary>
    private async Task ApplyIngameAdminManualReadAsync((Task<ApiResult<IngameAdminManualListDto>>? Read, int Version) started)
    {
        IngameAdminManualListDto? list = null;
        ApiError? manualError = null;
        if (started.Read is { } read)
        {
            try
            {
                var result = await read;
                list = result.Value;
                manualError = result.Value is null
                    ? result.Error ?? new ApiError("overlay_invalid_response", null, null, null)
                    : null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                manualError = new ApiError("overlay_network", null, null, null);
            }
        }

        // A change that ran while this read was in flight has bumped the version, so this older
        // result must not overwrite the newer list. Example: the read starts at 3 and an add moves
        // the version to 5, so 3 != 5 and the result is dropped.
        if (started.Version != _ingameAdminManualVersion)
        {
            return;
        }

        _ingameAdminManual = list;
        _ingameAdminManualError = manualError;
    }

    private void RenderIngameAdminManual()
    {
        // Nothing has been read yet when both the list and the error are null, so no card is
        // drawn.
        if (!CanManageManualIngameAdmins || (_ingameAdminManual is null && _ingameAdminManualError is null))
        {
            return;
        }

        BeginCard();
        try
        {
            SectionHeader(
                IngameAdminManualTexts.Title,
                IngameAdminManualTexts.Subtitle);

            var list = _ingameAdminManual;
            if (list is null)
            {
                // Retry redraws through RenderIngameAdmins instead of repeating this read
                // directly.
                InlineError(
                    AdminText.ApiError(_ingameAdminManualError, IngameAdminManualTexts.LoadFailed),
                    (AdminText.Retry, () => RenderIngameAdmins()));
                return;
            }

            // The agent warnings are only hints; the table below is still drawn from whatever
            // entries the server returned.
            if (!list.AgentPaired)
            {
                Hint(IngameAdminManualTexts.NotPaired);
            }
            else if (!list.Writable)
            {
                Hint(IngameAdminManualTexts.AgentOffline);
            }

            if (list.Entries.Count == 0)
            {
                Help(IngameAdminManualTexts.Empty);
            }
            else
            {
                var columns = new (string Label, GridLength Width)[]
                {
                    (IngameAdminTexts.ColName, new GridLength(1.2, GridUnitType.Star)),
                    ("SteamID64", new GridLength(150)),
                    (IngameAdminTexts.ColStatus, new GridLength(1.2, GridUnitType.Star)),
                    (IngameAdminTexts.ColAction, new GridLength(110))
                };
                TableHeader(columns);
                foreach (var entry in list.Entries)
                {
                    var name = Cell(IngameAdminManualTexts.NameOf(entry), entry.DisplayName is not null, false, entry.DisplayName is null);
                    if (!string.IsNullOrEmpty(entry.AddedBy))
                    {
                        name.ToolTip = IngameAdminManualTexts.AddedBy(entry.AddedBy);
                    }

                    TableRow(columns, new UIElement[] { name, Cell(entry.SteamId64, false, true, false), IngameAdminManualStatusCell(entry), IngameAdminManualRemoveButton(entry) });
                }
            }

            // The add form needs a paired agent. It may still show only the limit hint.
            if (list.AgentPaired)
            {
                RenderIngameAdminManualAddForm(list);
            }
        }
        finally
        {
            EndCard();
        }
    }

    /// <summary>
    /// Left-aligns the badge so it does not stretch across the column. Entries that also come from
    /// AldaDex get a second muted line stacked under the badge.
    /// </summary>
    private UIElement IngameAdminManualStatusCell(IngameAdminManualEntryDto entry)
    {
        var written = StatusBadge(entry.Written ? BadgeKind.Enabled : BadgeKind.Warning,
            entry.Written ? IngameAdminManualTexts.Written : IngameAdminManualTexts.Waiting);
        written.HorizontalAlignment = HorizontalAlignment.Left;
        if (!entry.FromAldaDex)
        {
            return written;
        }

        var stack = new StackPanel();
        stack.Children.Add(written);
        stack.Children.Add(Cell(IngameAdminManualTexts.AlsoAldaDex, false, false, true));
        return stack;
    }

    private Button IngameAdminManualRemoveButton(IngameAdminManualEntryDto entry)
    {
        // IsEnabled reflects _ingameAdminManualBusy only at render time. The button keeps that
        // state until the view is drawn again.
        var button = new Button
        {
            Content = IngameAdminManualTexts.Remove,
            Style = Res("AdminSecondaryButtonStyle"),
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = !_ingameAdminManualBusy
        };
        // Appending SteamId64 gives each row's button a distinct automation id.
        AutomationProperties.SetAutomationId(button, "IngameManualRemove_" + entry.SteamId64);
        button.Click += async (_, _) =>
        {
            // Removal happens only after the confirmation dialog returns true; cancelling leaves
            // the list untouched.
            if (!ConfirmDialogWindow.Ask(this,
                    IngameAdminManualTexts.RemoveTitle,
                    IngameAdminManualTexts.RemoveText(IngameAdminManualTexts.NameOf(entry), entry.SteamId64),
                    IngameAdminManualTexts.Remove,
                    AdminText.Cancel))
            {
                return;
            }

            await ChangeIngameAdminManualAsync(
                () => _api.RemoveIngameAdminManualAsync(entry.SteamId64, _closed.Token),
                IngameAdminManualTexts.Removed);
        };
        return button;
    }

    private void RenderIngameAdminManualAddForm(IngameAdminManualListDto list)
    {
        Divider(12, 12);
        Caption(IngameAdminManualTexts.AddTitle);
        // The inputs are hidden once the list is full. Example: Max 10 with 10 entries shows
        // LimitReached(10) and no fields.
        if (list.Entries.Count >= list.Max)
        {
            Hint(IngameAdminManualTexts.LimitReached(list.Max));
            return;
        }

        var steam = InputBox("", 210);
        steam.HorizontalAlignment = HorizontalAlignment.Left;
        steam.MaxLength = 120;
        AutomationProperties.SetAutomationId(steam, "IngameManualSteamId");
        var name = InputBox("", 210);
        name.HorizontalAlignment = HorizontalAlignment.Left;
        name.MaxLength = 48;
        AutomationProperties.SetAutomationId(name, "IngameManualName");
        // The picker offers online players, excluding SteamIDs already in the list.
        var options = IngameAdminManualRules.OnlinePlayerOptions(
            _data,
            list.Entries.Select(e => e.SteamId64));
        if (options.Count > 0)
        {
            var pick = new AdminSearchableSelect(
                options,
                null,
                IngameAdminManualTexts.PickPlaceholder)
            {
                Width = 436
            };
            AutomationProperties.SetAutomationId(pick, "IngameManualPick");
            // The picker acts as a one-shot filler: it writes the chosen id only when the SteamID
            // box does not already hold a valid id, so a typed id is kept. It then clears the
            // selection. Clearing can raise the event again with no string key, which the first
            // check returns on.
            pick.SelectionChanged += (_, _) =>
            {
                if (pick.SelectedValueKey is not string value) return;
                if (IngameAdminManualRules.NormalizeSteamId(steam.Text) is null)
                {
                    steam.Text = value;
                }

                pick.SelectedOption = null;
            };
            FieldRow(Field(IngameAdminManualTexts.PickLabel, pick));
        }

        FieldRow(
            Field("SteamID64", steam, IngameAdminManualTexts.SteamIdHelp),
            Field(IngameAdminManualTexts.NameLabel, name));
        // The SteamID is validated on the client first; an invalid entry shows an error toast and
        // sends nothing. The button starts disabled while a change is running.
        var add = StyledButton(IngameAdminManualTexts.Add, "AdminPrimaryButtonStyle", async () =>
        {
            var steamId = IngameAdminManualRules.NormalizeSteamId(steam.Text);
            var nameText = IngameAdminManualRules.NormalizeName(name.Text);
            if (steamId is null)
            {
                ToastWindow.ShowMessage(this, IngameAdminManualTexts.SteamIdInvalid, true);
                return;
            }

            await ChangeIngameAdminManualAsync(
                () => _api.AddIngameAdminManualAsync(steamId, nameText, _closed.Token),
                IngameAdminManualTexts.Added);
        }, !_ingameAdminManualBusy);
        AutomationProperties.SetAutomationId(add, "IngameManualAdd");
        CurrentTarget.Children.Add(add);
    }

    /// <summary>
    /// Marks the list busy and bumps the version so any read already in flight is discarded. The
    /// busy flag is cleared even if the call throws. A failed result gives a toast and a log line.
    /// A successful result bumps the version again, stores the list, refreshes the agent status on
    /// a best-effort basis and redraws the Team view. Exceptions other than cancellation are logged
    /// and reported with a generic toast.
    /// </summary>
    private async Task ChangeIngameAdminManualAsync(Func<Task<ApiResult<IngameAdminManualListDto>>> change, string successMessage)
    {
        _ingameAdminManualBusy = true;
        _ingameAdminManualVersion++;
        try
        {
            ApiResult<IngameAdminManualListDto> result;
            try
            {
                result = await change();
            }
            finally
            {
                // Cleared before any redraw, so the buttons and the form drawn afterwards are
                // enabled.
                _ingameAdminManualBusy = false;
            }

            if (_closed.IsCancellationRequested)
            {
                return;
            }

            var list = result.Value;
            if (list is null)
            {
                ToastWindow.ShowMessage(this, AdminText.ApiError(result.Error, IngameAdminManualTexts.ChangeFailed), true);
                LogAdminStaff("INGAME-ADMINS manual change failed error=" + (result.Error?.Code ?? "-"));
                return;
            }

            // The second bump also invalidates reads that started during the change. Example: the
            // version is 4, the change moves it to 5, and a read starts meanwhile at 5. Success
            // moves the version to 6, so that read is dropped.
            _ingameAdminManualVersion++;
            _ingameAdminManual = list;
            _ingameAdminManualError = null;
            ToastWindow.ShowMessage(this, successMessage, false);
            LogAdminStaff("INGAME-ADMINS manual change ok entries=" + list.Entries.Count);
            try
            {
                var agent = await _api.GetIngameAdminGameAgentAsync(_closed.Token);
                // A null Value keeps the previous agent status instead of clearing it.
                _ingameAdminAgent = agent.Value ?? _ingameAdminAgent;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                /* Best-effort; the last known agent status stays. */
            }

            // Redrawing is skipped if the user left the Team tab while the agent status was
            // loading.
            if (_tab != "Team" || _closed.IsCancellationRequested)
            {
                return;
            }

            if (_ownerMode)
            {
                ShowOwnerModeIngameAdmins(_ownerModeIngameAgentError);
                return;
            }

            // The second argument is the message shown if the page data is missing: NoSession
            // without an admin session host, ReadFailed otherwise.
            ShowIngameAdmins(
                _ingameAdminPage,
                AdminSessionHost is null
                    ? IngameAdminTexts.NoSession
                    : IngameAdminTexts.ReadFailed);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogAdminStaff("INGAME-ADMINS manual change crashed " + ex.GetType().Name);
            if (!_closed.IsCancellationRequested)
            {
                ToastWindow.ShowMessage(this, IngameAdminManualTexts.ChangeFailed, true);
            }
        }
    }

    /// <summary>
    /// Falls back to _rootTarget, then _detail, when no card, panel or row is open.
    /// </summary>
    private Panel CurrentTarget => _cardTargets.Count > 0 ? _cardTargets.Peek() : _rootTarget ?? _detail;

    /// <summary>
    /// FindResource searches the element and application resources and throws when the key is
    /// missing; a wrong resource type fails at the cast.
    /// </summary>
    private Brush ResBrush(string key)
    {
        return (Brush)FindResource(key);
    }

    private Style Res(string key)
    {
        return (Style)FindResource(key);
    }

    /// <summary>
    /// Fades from 0.35 to full opacity over 150 ms with an ease-out curve.
    /// </summary>
    private static void FadeIn(UIElement element)
    {
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
    }

    /// <summary>
    /// Adds a styled card to the current target and makes its inner panel the target until EndCard
    /// pops it. Every call needs a matching EndCard, which is why RenderIngameAdminManual pairs
    /// them in try/finally.
    /// </summary>
    private void BeginCard()
    {
        var body = new StackPanel();
        CurrentTarget.Children.Add(new Border { Style = Res("AdminCardStyle"), Child = body });
        _cardTargets.Push(body);
    }

    private void EndCard()
    {
        _cardTargets.Pop();
    }

    /// <summary>
    /// Without a margin argument the panel gets only an S5 bottom gap.
    /// </summary>
    private void BeginPanel(Thickness? margin = null)
    {
        var body = new StackPanel();
        CurrentTarget.Children.Add(new Border
        {
            Style = Res("AdminPanelStyle"),
            Child = body,
            Margin = margin ?? new Thickness(0, 0, 0, S5)
        });
        _cardTargets.Push(body);
    }

    private void EndPanel()
    {
        _cardTargets.Pop();
    }

    /// <summary>
    /// Everything added until EndCardRow, usually cards, goes into this ColumnsPanel.
    /// </summary>
    private void BeginCardRow(double minColumnWidth = 280)
    {
        var panel = new ColumnsPanel
        {
            MinColumnWidth = minColumnWidth,
            ColumnGap = S6,
            RowGap = 0
        };
        CurrentTarget.Children.Add(panel);
        _cardTargets.Push(panel);
    }

    private void EndCardRow()
    {
        _cardTargets.Pop();
    }

    private Border Divider(double top = 12, double bottom = 12)
    {
        var divider = new Border
        {
            Height = 1,
            Background = ResBrush("AdminDividerBrush"),
            Margin = new Thickness(0, top, 0, bottom)
        };
        CurrentTarget.Children.Add(divider);
        return divider;
    }

    /// <summary>
    /// The title column takes the remaining width and trims with an ellipsis. The optional right
    /// element sits in an auto-width column aligned to the top. A blank or whitespace subtitle is
    /// left out.
    /// </summary>
    private void PageHeader(string title, string? subtitle = null, FrameworkElement? right = null)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, S5)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = title,
            Style = Res("AdminPageTitleStyle"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            left.Children.Add(new TextBlock
            {
                Text = subtitle,
                Style = Res("AdminHelpStyle"),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        grid.Children.Add(left);
        if (right is not null)
        {
            Grid.SetColumn(right, 1);
            right.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(right);
        }
        CurrentTarget.Children.Add(grid);
    }

    /// <summary>
    /// The action link is added only when both its text and its callback are given.
    /// </summary>
    private void SectionHeader(string title, string? subtitle = null, string? actionText = null, Action? action = null)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, S4)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = title,
            Style = Res("AdminSectionTitleStyle"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            left.Children.Add(new TextBlock
            {
                Text = subtitle,
                Style = Res("AdminHelpStyle"),
                Margin = new Thickness(0, 2, 0, 0)
            });
        }

        grid.Children.Add(left);
        if (actionText is not null && action is not null)
        {
            var link = LinkButton(actionText, action);
            Grid.SetColumn(link, 1);
            grid.Children.Add(link);
        }
        CurrentTarget.Children.Add(grid);
    }

    private TextBlock Caption(string text, double top = 0)
    {
        // Uppercased with Loc.Culture, so case mapping follows the UI language.
        var caption = new TextBlock
        {
            Text = text.ToUpper(Loc.Culture),
            Style = Res("AdminCaptionStyle"),
            Margin = new Thickness(0, top, 0, 8)
        };
        CurrentTarget.Children.Add(caption);
        return caption;
    }

    /// <summary>
    /// A caption with an S4 top gap, used to separate subsections.
    /// </summary>
    private void SubHeading(string text)
    {
        Caption(text, S4);
    }

    /// <summary>
    /// The label is followed by a small glyph from the AdminIconFont resource.
    /// </summary>
    private Button LinkButton(string text, Action action)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = text, FontSize = 12 });
        content.Children.Add(new TextBlock
        {
            Text = "\uE76C",
            FontFamily = (FontFamily)FindResource("AdminIconFont"),
            FontSize = 9,
            Margin = new Thickness(6, 1, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        var button = new Button
        {
            Content = content,
            Style = Res("AdminGhostButtonStyle"),
            Height = 28,
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = (Brush)Resources["AdminAccent"]!
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The 12-unit bottom margin separates the help text from the element that follows.
    /// </summary>
    private void Help(string text)
    {
        CurrentTarget.Children.Add(new TextBlock
        {
            Text = text,
            Style = Res("AdminHelpStyle"),
            Margin = new Thickness(0, 0, 0, 12)
        });
    }
}
