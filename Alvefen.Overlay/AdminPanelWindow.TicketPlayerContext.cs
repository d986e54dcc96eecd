/*
 * Builds the player-context section of the admin ticket detail view and handles the actions
 * started from it. RenderTicketPlayerContext adds, in order, an identity row, the player's live
 * state, a card with the state when the ticket was opened, moderation counters, a profile button
 * and older tickets, appending each element to CurrentTarget. ContextRow, ContextBadgeRow,
 * CounterRow, PreviousTicketRow and CopyButton build the individual rows. OpenTranscriptAsync
 * fetches a ticket transcript, saves it as an HTML file and opens it, and OpenPlayerProfile
 * switches to the Players tab and selects the matching player.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow
{
    /// <summary>
    /// Fetches the transcript through _api with the window's _closed token, writes its HTML to a
    /// file under the overlay temp root, and opens that file with the shell's default handler.
    /// </summary>
    private async Task OpenTranscriptAsync(Alvefen.Contracts.OverlayAdminArchivedTicketDto ticket)
    {
        var transcriptResult = await _api.GetAdminTicketTranscriptAsync(ticket.Kind, ticket.Id, _closed.Token);
        // Any failed result or missing value stops here. The error code "transcript_not_available"
        // gets its own localized message, and every other error is rendered through
        // AdminText.ApiError.
        if (!transcriptResult.Ok || transcriptResult.Value is not { } transcript)
        {
            ToastWindow.ShowMessage(this,
                transcriptResult.Error?.Code == "transcript_not_available"
                    ? Loc.T("AdminArchive_NoTranscript")
                    : AdminText.ApiError(transcriptResult.Error),
                true);
            return;
        }
        try
        {
            var folder = Path.Combine(OverlayEdition.TempRoot, "transcripts");
            Directory.CreateDirectory(folder);
            // Keeps only letters and digits so the label is safe to use in a file name, e.g.
            // "Ticket #12 (a)" becomes "Ticket12a".
            var label = new string(transcript.Label.Where(char.IsLetterOrDigit).ToArray());
            // The name combines kind, cleaned label and version, e.g. "{Kind}-Ticket12a-v3.html".
            // Opening the same transcript version again overwrites the same file.
            var path = Path.Combine(folder, $"{ticket.Kind}-{label}-v{transcript.Version}.html");
            await File.WriteAllTextAsync(path, transcript.Html);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Only file-system, permission and process-start failures are caught here and shown as
            // the "no transcript" toast. Any other exception propagates to the caller.
            ToastWindow.ShowMessage(this, Loc.T("AdminArchive_NoTranscript"), true);
        }
    }

    /// <summary>
    /// Renders the player block for the ticket in t. Each row helper it calls appends to
    /// CurrentTarget, so the order of calls here is the order shown on screen.
    /// </summary>
    private void RenderTicketPlayerContext(TicketDetailState t)
    {
        var ctx = t.Player;
        Caption(Loc.T("AdminTicket_Player"), 0);
        // Without a player context, only a hint and the closing divider are drawn.
        if (ctx == null)
        {
            Hint(Loc.T("AdminTicket_ContextUnavailable"));
            Divider(S4, S4);
            return;
        }
        var live = ctx.Live;
        // The display name falls back from the context name, to the live name, to the in-game
        // name, and finally to a localized "unknown".
        var name = ctx.Name ?? live?.Name ?? ctx.IngameName ?? Loc.T("AdminTicket_Unknown");

        // Player row: large avatar initial, name, online dot in one row. SteamID and Discord follow.
        var identity = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        identity.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        identity.ColumnDefinitions.Add(new ColumnDefinition());
        var avatar = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            Background = ResBrush("AdminCardBrush"),
            BorderBrush = ResBrush("AdminDividerBrush"),
            BorderThickness = new Thickness(1),
        };
        // The avatar shows the first character of the resolved name, upper-cased with invariant
        // culture rules.
        avatar.Child = new TextBlock
        {
            Text = name[..1].ToUpperInvariant(),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = ResBrush("AdminHeadingTextBrush"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        identity.Children.Add(avatar);
        var nameLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        nameLine.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = ResBrush("AdminHeadingTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 210,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        // The online dot appears only when Online has a value. A null value adds no dot at all,
        // rather than showing the player as offline.
        if (live?.Online is { } isOnline)
        {
            nameLine.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(8, 1, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Fill = ResBrush(isOnline ? "AdminOnlineBrush" : "AdminOfflineBrush"),
                ToolTip = Loc.T(isOnline ? "AdminTicket_Online" : "AdminTicket_Offline"),
            });
        }
        Grid.SetColumn(nameLine, 1);
        identity.Children.Add(nameLine);
        CurrentTarget.Children.Add(identity);
        // SteamID and Discord ID get copy buttons and a monospace font. A null value shows the
        // dash placeholder and no copy button.
        ContextRow(Loc.T("AdminTicket_SteamId"), ctx.SteamId, copy: true, mono: true);
        ContextRow(Loc.T("AdminTicket_Discord"), ctx.DiscordId, copy: true, mono: true);
        ContextRow(Loc.T("AdminTicket_InGame"), ctx.IngameName ?? live?.Name);

        // Current state; the state when the ticket was opened follows below.
        var rightNowHeading = Caption(Loc.T("AdminTicket_RightNow"), 12);
        // The position is only shown while the player is online.
        rightNowHeading.Inlines.InsertBefore(
            rightNowHeading.Inlines.FirstInline!,
            new Run("● ") { Foreground = (System.Windows.Media.Brush)Resources["AdminAccent"] });
        if (live == null)
            Hint(Loc.T("AdminTicket_LiveUnavailable"));
        else
        {
            // A null Online is treated as offline for the badge, for hiding the position and for
            // the last-seen hint.
            var isLiveOnline = live.Online == true;
            ContextBadgeRow(Loc.T("AdminTicket_Status"),
                isLiveOnline ? BadgeKind.Online : BadgeKind.Neutral,
                Loc.T(isLiveOnline ? "AdminTicket_Online" : "AdminTicket_Offline"));
            ContextRow(Loc.T("AdminTicket_Dino"),
                AdminPositionRules.DinoLine(live.Species, live.Growth),
                missing: Loc.T("AdminTicket_NoDino"));
            ContextRow(Loc.T("AdminTicket_Position"), isLiveOnline ? live.Position?.Display : null,
                mono: true, glyph: "\uE707",
                missing: Loc.T("AdminPlayer_PositionUnavailable"));
            // The last-seen hint appears only for offline players with a known timestamp.
            if (!isLiveOnline && live.LastSeenAt is { } lastSeen)
                Hint(string.Format(Loc.T("AdminTicket_LastSeen"), RelativeTime(lastSeen)));
        }
        // Snapshot taken when the ticket was created.
        var cardContent = new StackPanel();
        var atCreatedCard = new Border
        {
            Child = cardContent,
            Background = ResBrush("AdminCardBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 4),
            Margin = new Thickness(0, 12, 0, 8),
        };
        CurrentTarget.Children.Add(atCreatedCard);
        // The pushed cardContent brackets the snapshot rows below. The finally block pops it, so
        // the stack stays balanced even if building a row throws.
        _cardTargets.Push(cardContent);
        try
        {
            var whenHeader = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8),
            };
            whenHeader.Children.Add(Glyph("\uE823", 11, ResBrush("AdminMutedTextBrush")));
            whenHeader.Children.Add(new TextBlock { Text = Loc.T("AdminTicket_WhenOpened"), Style = Res("AdminCaptionStyle"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // The header is added straight to cardContent rather than through a row helper.
            cardContent.Children.Add(whenHeader);
            var at = ctx.Created;
            if (at == null) Hint(Loc.T("AdminTicket_NoSnapshot"));
            else
            {
                ContextRow(Loc.T("AdminTicket_Dino"), AdminPositionRules.DinoLine(at.Species, at.Growth), missing: Loc.T("AdminTicket_NoDino"));
                ContextRow(Loc.T("AdminTicket_Position"), at.Position?.Display, mono: true, glyph: "\uE707", missing: Loc.T("AdminPlayer_PositionUnavailable"));
                // The snapshot is labelled with the ticket's creation time, not with a time stored
                // in the snapshot.
                Hint(FormatTime(t.CreatedAt));
            }
        }
        finally { _cardTargets.Pop(); }

        // Warnings and ban history only for roles that may see punishments.
        if (!_accessRevoked && TicketPlayerContextRules.CanSeePunishments(_access))
        {
            Caption(Loc.T("AdminTicket_Moderation"), 12);
            CounterRow(Loc.T("AdminTicket_ActiveWarnings"), ctx.ActiveWarns);
            CounterRow(Loc.T("AdminTicket_BanHistory"), ctx.TotalBans);
        }

        // The button needs both a known SteamID and access to the Players tab. The lambda captures
        // steamId, so each click opens that player.
        if (ctx.SteamId is { } steamId && IsTabAllowed("Players"))
        {
            var openPlayer = new System.Windows.Controls.Button
            {
                Content = Loc.T("AdminTicket_FullPlayerProfile"),
                Style = Res("AdminGhostButtonStyle"),
                Height = 28,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(-8, 4, 0, 0),
                Foreground = (System.Windows.Media.Brush)Resources["AdminAccent"],
            };
            openPlayer.Click += (_, _) => OpenPlayerProfile(steamId);
            CurrentTarget.Children.Add(openPlayer);
        }

        // Show older tickets of the same account. Null means the context could not be loaded.
        // An empty list has its own hint.
        var older = TicketPlayerContextRules.Previous(ctx.PreviousTickets, t.Number);
        // The caption count comes from the filtered list, so it shows 0 both when the list is
        // empty and when it is null.
        Caption(string.Format(Loc.T("AdminTicket_PreviousTickets"), older.Count), 16);
        // A null list means the data could not be loaded, which gets a different hint from an
        // account with no older tickets.
        if (ctx.PreviousTickets == null) Hint(Loc.T("AdminTicket_ContextUnavailable"));
        else if (older.Count == 0) Hint(Loc.T("AdminTicket_NoPreviousTickets"));
        else
        {
            var list = new StackPanel();
            foreach (var old in older) list.Children.Add(PreviousTicketRow(old));
            // The list scrolls once it grows past 180 pixels, so a long history does not push the
            // rest of the panel down.
            CurrentTarget.Children.Add(new ScrollViewer
            {
                Content = list,
                MaxHeight = 180,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            });
        }
        Divider(S4, S4);
    }

    /// <summary>
    /// Adds a label/value row with three columns: a 92-pixel label, the value filling the remaining
    /// width, and an optional copy button. Null values show the missing text, or "—" if none is
    /// given.
    /// </summary>
    private void ContextRow(string label, string? value, bool copy = false, bool mono = false,
        string? glyph = null, string? missing = null)
    {
        // The transparent background makes the whole row hit-testable, so the hover handlers fire
        // over empty space as well as over the text.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6), MinHeight = 22, Background = System.Windows.Media.Brushes.Transparent };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = label, Style = Res("AdminLabelStyle"), FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var valuePanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The glyph is drawn only next to a real value. The missing-text placeholder never gets
        // one.
        if (glyph != null && value != null)
            valuePanel.Children.Add(Glyph(glyph, 11, (System.Windows.Media.Brush)Resources["AdminAccent"]));
        valuePanel.Children.Add(value != null
            ? new TextBlock { Text = value, FontSize = 12, Foreground = ResBrush("AdminHeadingTextBrush"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = value, FontFamily = mono ? (System.Windows.Media.FontFamily)FindResource("AdminMonoFont") : FontFamily, Margin = new Thickness(glyph != null ? 6 : 0, 0, 0, 0) }
            : new TextBlock { Text = missing ?? "—", FontSize = 12, Foreground = ResBrush("AdminMutedTextBrush") });
        Grid.SetColumn(valuePanel, 1);
        grid.Children.Add(valuePanel);
        // The copy button starts invisible (opacity 0) and fades in over 100 ms while the mouse is
        // over the row.
        if (copy && value != null)
        {
            var button = CopyButton(value);
            Grid.SetColumn(button, 2);
            grid.Children.Add(button);
            grid.MouseEnter += (_, _) => button.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(100)));
            grid.MouseLeave += (_, _) =>
            {
                // A keyboard-focused button is not faded out when the mouse leaves, so it stays
                // visible while it is focused.
                if (!button.IsKeyboardFocused)
                    button.BeginAnimation(OpacityProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(100)));
            };
            // Removing the animation hands Opacity back to its non-animated value once the button
            // takes keyboard focus.
            button.GotKeyboardFocus += (_, _) => button.BeginAnimation(OpacityProperty, null);
        }
        CurrentTarget.Children.Add(grid);
    }

    /// <summary>
    /// Same 92-pixel label column as ContextRow, with a status badge in place of the value text.
    /// </summary>
    private void ContextBadgeRow(string label, BadgeKind kind, string text)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6), MinHeight = 22 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = label, Style = Res("AdminLabelStyle"), FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        var badge = StatusBadge(kind, text);
        // Clears the badge's own margin so it lines up with the value text in other rows.
        badge.Margin = new Thickness();
        Grid.SetColumn(badge, 1);
        grid.Children.Add(badge);
        CurrentTarget.Children.Add(grid);
    }

    /// <summary>
    /// Shows a label with a right-aligned count in the monospace font.
    /// </summary>
    private void CounterRow(string label, int? count)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6), MinHeight = 22 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = label, Style = Res("AdminLabelStyle"), FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        // A count of 3 shows "3" in the warning brush, 0 shows "0" in the heading brush, and null
        // shows "—" in the muted brush.
        var value = new TextBlock
        {
            Text = count?.ToString(CultureInfo.InvariantCulture) ?? "—",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = count is > 0 ? ResBrush("AdminWarningBrush") : ResBrush(count is null ? "AdminMutedTextBrush" : "AdminHeadingTextBrush"),
            FontFamily = (System.Windows.Media.FontFamily)FindResource("AdminMonoFont"),
        };
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        CurrentTarget.Children.Add(grid);
    }

    /// <summary>
    /// Builds one clickable row for an older ticket: number, subject, and status when known.
    /// </summary>
    private Border PreviousTicketRow(TicketPreviousTicket ticket)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Pads the number to four digits with invariant culture, e.g. 7 becomes "#0007". Numbers
        // of five or more digits, such as 12345, print in full as "#12345".
        grid.Children.Add(new TextBlock
        {
            Text = "#" + ticket.Number.ToString("0000", CultureInfo.InvariantCulture),
            FontFamily = (System.Windows.Media.FontFamily)FindResource("AdminMonoFont"),
            FontSize = 11,
            Foreground = ResBrush("AdminMutedTextBrush"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        var subject = new TextBlock
        {
            Text = ticket.Subject,
            FontSize = 12,
            Foreground = ResBrush("AdminHeadingTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = ticket.Subject,
        };
        Grid.SetColumn(subject, 1);
        grid.Children.Add(subject);
        // The status column is left empty when the ticket has no status.
        if (ticket.Status is { } status)
        {
            var statusText = new TextBlock
            {
                Text = AdminText.TicketStatusLabel(status),
                FontSize = 11,
                Foreground = ResBrush("AdminMutedTextBrush"),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            Grid.SetColumn(statusText, 2);
            grid.Children.Add(statusText);
        }
        // The negative horizontal margin cancels the 6-pixel padding, so the text lines up with
        // the other rows while the hover background extends beyond them.
        var row = new Border
        {
            Child = grid,
            Background = System.Windows.Media.Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6),
            Margin = new Thickness(-6, 0, -6, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = true,
        };
        row.MouseEnter += (_, _) => row.Background = ResBrush("AdminCardBrush");
        row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
        // A mouse click and Enter or Space on the focused row both open the ticket, using its
        // number formatted with invariant culture as the key.
        row.MouseLeftButtonUp += (_, _) => SelectTicket(ticket.Number.ToString(CultureInfo.InvariantCulture));
        row.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) SelectTicket(ticket.Number.ToString(CultureInfo.InvariantCulture)); };
        return row;
    }

    /// <summary>
    /// Builds the hover-revealed icon button that ContextRow places in its third column, starting
    /// at opacity 0.
    /// </summary>
    private System.Windows.Controls.Button CopyButton(string value)
    {
        var glyph = Glyph("\uE8C8", 11, ResBrush("AdminMutedTextBrush"));
        var button = new System.Windows.Controls.Button
        {
            Content = glyph,
            Style = Res("AdminIconButtonStyle"),
            Width = 22,
            Height = 22,
            Opacity = 0,
            ToolTip = Loc.T("AdminTicket_Copy"),
            Margin = new Thickness(4, 0, 0, 0),
        };
        // Copies the value to the clipboard and changes the glyph text, then sets it again after
        // 1400 ms.
        button.Click += async (_, _) =>
        {
            System.Windows.Clipboard.SetText(value);
            glyph.Text = "";
            await Task.Delay(1400);
            // The delayed update only touches the glyph if the button still shows that same
            // element as its content.
            if (ReferenceEquals(button.Content, glyph)) glyph.Text = "";
        };
        return button;
    }

    /// <summary>
    /// Checks Players tab access again, because it can be called from any click handler.
    /// </summary>
    private void OpenPlayerProfile(string steamId)
    {
        if (!IsTabAllowed("Players")) return;
        // Clears a non-empty search and re-filters before switching tabs, so the search text
        // cannot hide the target player from the list.
        if (!string.IsNullOrEmpty(_search.Text))
        {
            _search.Text = "";
            Filter();
        }
        SelectTab("Players");
        // Finds the first row whose SteamID matches exactly. If the list has no matching row or is
        // not a PlayerRow sequence, a toast reports the profile as not listed.
        if (_players.ItemsSource is not IEnumerable<PlayerRow> rows ||
            rows.FirstOrDefault(r => r.Player.SteamId == steamId) is not { } match)
        {
            ToastWindow.ShowMessage(this, Loc.T("AdminTicket_ProfileNotListed"), false);
            return;
        }
        // Selecting the row and scrolling it into view brings the player up in the Players tab.
        _players.SelectedItem = match;
        _players.ScrollIntoView(match);
    }
}
