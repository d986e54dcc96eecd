/*
 * Builds the admin map's right-hand column for the selected player, draws that player's map marker
 * and recorded trail, and renders the messages card with its composer and sent history.
 * RenderAdminMapSide reads the shared fields _mapData, _mapError, _trail, _trailMinutes and
 * Selected, and rebuilds _adminMapSide from nothing on each call. Markers and the trail's start
 * dot share _adminMarkerScale as their render transform, and ToSurface converts world positions
 * into surface coordinates for both. A trail range button stores its minutes in _trailMinutes,
 * reloads the trail and then redraws the map. The messages card links a MessageComposer to a
 * MessageSendScope, which sends, and lists what this form has sent.
 */
#pragma warning disable CS8765, CS8602, CS8603, CS8618, CS8625
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    /// <summary>The Map's right column: located/total counts, the selection
    /// header, overlay-presence rows, the coordinate line, profile and
    /// teleport actions, and the trail range picker with its summary.</summary>
    private void RenderAdminMapSide()
    {
        // Nothing is drawn until the column container exists. Each call clears the container
        // first, so calling again replaces the rows instead of adding to them.
        if (_adminMapSide is null) return;
        _adminMapSide.Children.Clear();
        var selected = Selected;
        // With no map data loaded yet, the list is empty and the counts read 0 of 0. Only players
        // with a position count as located, so 3 positioned players out of 5 gives 3 and 5.
        var players = _mapData?.Players ?? Array.Empty<Contracts.OverlayAdminMapPlayerDto>();
        var located = players.Count(p => p.Position != null);
        _adminMapSide.Children.Add(new TextBlock
        {
            Text = Services.Loc.T("AdminMap_Title"),
            Style = Res("AdminSectionTitleStyle"),
            Margin = new Thickness(0, 0, 0, 4),
        });
        _adminMapSide.Children.Add(new TextBlock
        {
            Text = Services.Loc.F("AdminMap_Counts", located, players.Count),
            FontSize = 12,
            Foreground = ResBrush("AdminMutedTextBrush"),
            Margin = new Thickness(0, 0, 0, 12),
        });
        // A map error takes priority over the loading note. Once data is present and there is no
        // error, neither line is shown.
        if (_mapError != null)
            _adminMapSide.Children.Add(new TextBlock
            {
                Text = _mapError,
                FontSize = 12,
                Foreground = ResBrush("AdminWarningBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            });
        else if (_mapData == null)
            _adminMapSide.Children.Add(new TextBlock { Text = AdminText.LoadingShort, FontSize = 12, Foreground = ResBrush("AdminMutedTextBrush") });

        // The selected SteamId is looked up among the map players. If nothing is selected, or the
        // selected player is missing from the current map data, only the hint is shown and the
        // rest of the column is skipped.
        var focus = selected is null ? null : players.FirstOrDefault(p => p.SteamId == selected);
        if (focus == null)
        {
            _adminMapSide.Children.Add(new TextBlock
            {
                Text = Services.Loc.T("AdminMap_SelectHint"),
                FontSize = 12.5,
                Foreground = ResBrush("AdminBodyTextBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        _adminMapSide.Children.Add(MapCaption(Services.Loc.T("AdminMap_Selected")));
        _adminMapSide.Children.Add(new TextBlock
        {
            Text = focus.Name ?? focus.SteamId,
            Style = Res("AdminPageTitleStyle"),
            FontSize = 18,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 6),
        });
        var badges = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        badges.Children.Add(StatusBadge(focus.Online ? BadgeKind.Online : BadgeKind.Offline, focus.Online ? AdminText.Online : AdminText.Offline));
        if (!string.IsNullOrWhiteSpace(focus.Species))
            badges.Children.Add(Pill(focus.Species, ResBrush("AdminHeadingTextBrush"), null));
        // Growth is a fraction scaled to a percent without rounding here, so 0.425 becomes
        // PercentText(42.5). The marker tooltip rounds it first.
        if (focus.Growth is { } growth)
            badges.Children.Add(Pill(AdminText.Growth + " " + PercentText(growth * 100), ResBrush("AdminBodyTextBrush"), null));
        _adminMapSide.Children.Add(badges);

        // Each overlay presence detail line gets its own row. All rows share one brush, chosen by
        // whether the overlay is active at the current UTC time.
        foreach (var line in Services.AldaDexAdmin.AdminOverlayPresenceText.DetailLines(focus.Overlay, DateTimeOffset.UtcNow))
            _adminMapSide.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 12,
                Foreground = ResBrush(Services.AldaDexAdmin.AdminOverlayPresenceText.IsActive(focus.Overlay) ? "AdminBodyTextBrush" : "AdminMutedTextBrush"),
                Margin = new Thickness(0, 0, 0, 4),
            });

        var position = focus.Position;
        // Both a missing position and a null result from Known fall back to the unavailable text
        // in the muted brush.
        var known = position != null ? Services.AldaDexAdmin.AdminPositionRules.Known(position.X, position.Y, position.Z) : null;
        _adminMapSide.Children.Add(new TextBlock
        {
            Text = known?.Display ?? Services.Loc.T("AdminPlayer_PositionUnavailable"),
            FontSize = 12.5,
            Margin = new Thickness(0, 6, 0, 10),
            FontFamily = (System.Windows.Media.FontFamily)FindResource("AdminMonoFont"),
            Foreground = ResBrush(known == null ? "AdminMutedTextBrush" : "AdminHeadingTextBrush"),
        });

        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        var profile = new Button
        {
            Content = Services.Loc.T("AdminMap_OpenProfile"),
            Style = Res("AdminSecondaryButtonStyle"),
            Height = 30,
            Margin = new Thickness(0, 0, 8, 8),
        };
        // This button only switches to the Players tab.
        profile.Click += (_, _) => SelectTab("Players");
        actions.Children.Add(profile);
        // Teleport buttons come from the matching entry in _data, not from the map DTO. If the
        // player has no such entry, only the profile button is shown.
        var detail = _data.FirstOrDefault(d => d.SteamId == focus.SteamId);
        if (detail != null)
            foreach (var teleport in TeleportButtons(detail, false))
            {
                teleport.Margin = new Thickness(0, 0, 8, 8);
                actions.Children.Add(teleport);
            }
        _adminMapSide.Children.Add(actions);

        _adminMapSide.Children.Add(MapCaption(Services.Loc.T("AdminMap_Trail")));
        var ranges = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Only ranges up to the server's retention are offered, and 60 minutes is assumed while
        // map data is missing. With a retention of 30, ranges of 15 and 30 would be shown and 60
        // would be hidden.
        var retention = _mapData?.RetentionMinutes ?? 60;
        foreach (var minutes in TrailRanges.Where(m => m <= retention))
        {
            var range = new Button
            {
                Content = Services.Loc.F("AdminMap_Minutes", minutes),
                Style = Res("AdminSegmentStyle"),
                Tag = minutes == _trailMinutes ? "active" : null,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 4, 10, 4),
            };
            var value = minutes;
            // The click stores the captured minutes, waits for the trail to reload, and only then
            // redraws the map, so the drawing uses the new trail.
            range.Click += async (_, _) =>
            {
                _trailMinutes = value;
                await LoadAdminTrailAsync();
                DrawAdminMap();
            };
            ranges.Children.Add(range);
        }
        _adminMapSide.Children.Add(ranges);

        // The trail is summarised only when it belongs to the focused player. After a selection
        // change, an older player's trail counts as empty.
        IReadOnlyList<Contracts.OverlayAdminTrailPointDto> points = _trail?.SteamId == focus.SteamId
            ? _trail.Points
            : Array.Empty<Contracts.OverlayAdminTrailPointDto>();
        // Fewer than two points cannot form a line, so the empty text is shown. Otherwise the text
        // gives the point count and the first point's local time as HH:mm.
        _adminMapSide.Children.Add(new TextBlock
        {
            Text = points.Count < 2
                ? Services.Loc.T("AdminMap_TrailEmpty")
                : Services.Loc.F("AdminMap_TrailPoints", points.Count, points[0].At.ToLocalTime().ToString("HH:mm")),
            FontSize = 12,
            Foreground = ResBrush("AdminMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        if (_trail?.CollectingSince is { } since)
            _adminMapSide.Children.Add(new TextBlock
            {
                Text = Services.Loc.F("AdminMap_RecordingSince", since.ToLocalTime().ToString("HH:mm")),
                FontSize = 11.5,
                Foreground = ResBrush("AdminMutedTextBrush"),
                Margin = new Thickness(0, 4, 0, 0),
            });
    }

    /// <summary>
    /// Upper-casing uses the localisation culture, so the casing rules follow the UI language.
    /// </summary>
    private TextBlock MapCaption(string text) => new()
    {
        Text = text.ToUpper(Services.Loc.Culture),
        Style = Res("AdminCaptionStyle"),
        Margin = new Thickness(0, 6, 0, 8),
    };

    /// <summary>
    /// The map definition normalises raw world x and y to u and v. u is scaled by MapSurface, and v
    /// by MapSurface times AspectRatio, so u 0.5 and v 0.25 with a surface of 1000 and a ratio of 2
    /// give the point (500, 500).
    /// </summary>
    private static System.Windows.Point ToSurface(double x, double y)
    {
        var (u, v) = Map.AldaDexMapDefinition.Current.RawWorldToNormalized(x, y);
        return new System.Windows.Point(u * MapSurface, v * MapSurface * Map.AldaDexMapDefinition.AspectRatio);
    }

    private FrameworkElement Marker(Contracts.OverlayAdminMapPlayerDto player, bool selected)
    {
        // Position is assumed non-null, so callers must pass only located players.
        var center = ToSurface(player.Position!.X, player.Position.Y);
        // This value is used as the full width and height, so the selected marker is 18 units
        // across and the others 10.
        var radius = selected ? 18.0 : 10.0;
        var accent = (System.Windows.Media.Brush)Resources["AdminAccent"];
        // The first tooltip line joins the name (or the SteamId), the species and the rounded
        // growth percent. The overlay presence detail lines follow it.
        var tooltip = string.Join("\n", new[]
        {
            (player.Name ?? player.SteamId) + (string.IsNullOrWhiteSpace(player.Species) ? "" : " · " + player.Species) + (player.Growth is { } g ? " · " + PercentText(Math.Round(g * 100)) : ""),
        }.Concat(Services.AldaDexAdmin.AdminOverlayPresenceText.DetailLines(player.Overlay, DateTimeOffset.UtcNow)));
        var shape = new System.Windows.Shapes.Ellipse
        {
            Width = radius,
            Height = radius,
            // The selected player keeps the amber accent fill; the others
            // show whether they are online or offline.
            Fill = selected ? accent : ResBrush(player.Online ? "AdminOnlineBrush" : "AdminOfflineBrush"),
            Stroke = System.Windows.Media.Brushes.Black,
            StrokeThickness = selected ? 2.5 : 1.5,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = tooltip,
        };
        // Marking the release as handled stops it bubbling to the elements that hold the marker.
        shape.MouseLeftButtonUp += (_, e) =>
        {
            SelectPlayerFromMap(player.SteamId);
            e.Handled = true;
        };
        // The layer sits at the player's point with no size of its own. Shared scaling therefore
        // happens around that point, and the shape is shifted by half its diameter so it stays
        // centred.
        var layer = new System.Windows.Controls.Canvas { RenderTransform = _adminMarkerScale };
        System.Windows.Controls.Canvas.SetLeft(layer, center.X);
        System.Windows.Controls.Canvas.SetTop(layer, center.Y);
        System.Windows.Controls.Canvas.SetLeft(shape, -radius / 2);
        System.Windows.Controls.Canvas.SetTop(shape, -radius / 2);
        layer.Children.Add(shape);
        if (selected)
        {
            // Name label beside the marker: dark pill, white 14 semibold.
            // The marker's size is constant on screen, so the label tracks it exactly.
            var label = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(217, 5, 16, 24)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock
                {
                    Text = player.Name ?? player.SteamId,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                },
                IsHitTestVisible = false,
            };
            // The label is placed 12 units right and 12 up from the centre, inside the scaled
            // layer, so it moves and scales with the marker.
            System.Windows.Controls.Canvas.SetLeft(label, 12);
            System.Windows.Controls.Canvas.SetTop(label, -12);
            layer.Children.Add(label);
        }
        return layer;
    }

    /// <summary>
    /// Nothing is drawn unless a player is selected, the trail belongs to that player and it has at
    /// least two points.
    /// </summary>
    private void DrawTrail(System.Windows.Controls.Canvas layer, string? selected)
    {
        // Admin map overlay: one trail line of recorded positions
        // (line + recording dot, amber because the selected marker
        // here is the amber one).
        if (selected == null || _trail?.SteamId != selected || _trail.Points.Count < 2) return;
        // AdminAccent must be a SolidColorBrush here, because its colour is reused with varying
        // alpha.
        var accent = ((System.Windows.Media.SolidColorBrush)Resources["AdminAccent"]).Color;
        var points = _trail.Points;
        for (var i = 1; i < points.Count; i++)
        {
            var from = ToSurface(points[i - 1].X, points[i - 1].Y);
            var to = ToSurface(points[i].X, points[i].Y);
            // t runs from 1/(n-1) up to 1, and alpha is 60 + 195t. With 5 points, the first
            // segment gets alpha 108 and the last gets 255, so later segments are more opaque.
            var t = (double)i / (points.Count - 1);
            // The stroke thickness is divided by the map view's zoom, so at zoom 2 the line is 1.5
            // units thick in surface coordinates.
            layer.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y,
                StrokeThickness = 3.0 / _adminMapView.Zoom,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Stroke = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb((byte)(60 + 195 * t), accent.R, accent.G, accent.B)),
                IsHitTestVisible = false,
            });
        }
        // The trail's start gets the recording dot.
        var c0 = ToSurface(points[0].X, points[0].Y);
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 8, Height = 8,
            Stroke = new System.Windows.Media.SolidColorBrush(accent), StrokeThickness = 2,
            Fill = System.Windows.Media.Brushes.Transparent,
            IsHitTestVisible = false,
            ToolTip = points[0].At.ToLocalTime().ToString("HH:mm"),
        };
        // The dot uses the same marker scale as the markers. It is placed in a holder at the start
        // point and offset by -4 so the 8-unit circle is centred on it.
        var holder = new System.Windows.Controls.Canvas { RenderTransform = _adminMarkerScale, IsHitTestVisible = false };
        System.Windows.Controls.Canvas.SetLeft(holder, c0.X);
        System.Windows.Controls.Canvas.SetTop(holder, c0.Y);
        System.Windows.Controls.Canvas.SetLeft(dot, -4);
        System.Windows.Controls.Canvas.SetTop(dot, -4);
        holder.Children.Add(dot);
        layer.Children.Add(holder);
    }

    private void SelectPlayerFromMap(string steamId)
    {
        // If no player row matches the SteamId, the click changes nothing.
        var row = PlayerRowFor(steamId);
        if (row == null) return;
        _players.SelectedItem = row;
        _players.ScrollIntoView(row);
    }

    // ---- Nachricht: NATIVE flows ----

    /// <summary>Server error → crew-safe note (honest statuses, no crash).</summary>
    internal static string DescribeMessageSendError(string? code) => code switch
    {
        "permission_denied" or "capability_unavailable" => MessageTexts.ErrorNoPermission,
        "target_invalid" => MessageTexts.ErrorNotOnServer,
        "validation_failed" => string.Format(MessageTexts.ErrorInvalid, 1000),
        "session_missing" => MessageTexts.ErrorSession,
        _ => MessageTexts.ErrorNotDelivered,
    };

    private void RenderMessagesCard(Services.AldaDexAdmin.MessagesPageState? state, string? errorCode)
    {
        // Every path from here ends with EndCard, including the early return, so the card opened
        // here is always closed.
        BeginCard();
        SectionHeader(MessageTexts.Title, MessageTexts.Subtitle, null, null);
        if (state == null)
        {
            // Without page state, only the error notice is shown; no composer and no history.
            StateNotice(errorCode, null);
            EndCard();
            return;
        }
        if (CanWrite(Services.AldaDexAdmin.AdminCapability.SendMessages))
        {
            Hint(MessageTexts.OfflineNote);
            // Auswahl, Suche und Zähler führt der MessageComposer; das Senden der MessageSendScope.
            var scope = new MessageSendScope { window = this, state = state };
            var composer = new MessageComposer
            {
                scope = scope,
                chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) },
                results = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) },
                search = new TextBox { Text = _messageSearch, MaxLength = 60, Width = 360, HorizontalAlignment = HorizontalAlignment.Left, ToolTip = MessageTexts.Search },
                body = TextArea(_messageDraft, 520, 96),
                counter = new TextBlock
                {
                    Style = Res("AdminHelpStyle"),
                    Margin = new Thickness(0, 4, 0, 0),
                },
            };
            // The body limit of 1000 matches the number placed into the validation_failed message.
            composer.body.MaxLength = 1000;
            // The handlers are attached before Render, and Render runs after every control has
            // been added, so the chips, results and counter are filled in place.
            composer.search.TextChanged += composer.OnSearchChanged;
            composer.body.TextChanged += composer.OnBodyChanged;
            CurrentTarget.Children.Add(Field(MessageTexts.Search, composer.search));
            Caption(MessageTexts.Recipients, 8);
            CurrentTarget.Children.Add(composer.chips);
            CurrentTarget.Children.Add(composer.results);
            CurrentTarget.Children.Add(Field(MessageTexts.Body, composer.body));
            CurrentTarget.Children.Add(composer.counter);
            CurrentTarget.Children.Add(ApplyButton(MessageTexts.Send, scope.SendAsync, "AdminPrimaryButtonStyle"));
            composer.Render();
        }
        else NotVerifiedHint(Services.AldaDexAdmin.AdminCapability.SendMessages);

        // History: only what this form actually sent in this session.
        Caption($"{MessageTexts.History} · {state.Sent.Count}", S5);
        if (state.Sent.Count == 0) Help(MessageTexts.NothingSent);
        foreach (var sent in state.Sent.Take(25))
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            var head = new WrapPanel();
            head.Children.Add(new TextBlock { Text = sent.PlayerName, Style = Res("AdminLabelStyle"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 8, 0) });
            head.Children.Add(new TextBlock { Text = string.Format(MessageTexts.From, sent.SenderName), Style = Res("AdminHelpStyle"), Margin = new Thickness(0, 0, 8, 0) });
            // Dates use the de-DE format dd.MM.yyyy HH:mm in local time, and a missing CreatedAt
            // shows as empty text.
            head.Children.Add(new TextBlock { Text = sent.CreatedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) ?? "", Style = Res("AdminHelpStyle"), Margin = new Thickness(0, 0, 8, 0) });
            // A read message gets the Enabled badge, and an unread one gets the Warning badge.
            head.Children.Add(StatusBadge(sent.Read ? BadgeKind.Enabled : BadgeKind.Warning, sent.Read ? MessageTexts.Read : MessageTexts.Unread));
            row.Children.Add(head);
            row.Children.Add(new TextBlock { Text = sent.Body, Style = Res("AdminHelpStyle"), Foreground = ResBrush("AdminBodyTextBrush"), TextWrapping = TextWrapping.Wrap });
            CurrentTarget.Children.Add(row);
        }
        EndCard();
    }
}
