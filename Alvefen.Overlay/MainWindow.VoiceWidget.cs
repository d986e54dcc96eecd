/*
 * Builds the overlay's voice chat widget from the voice service's current snapshot and connects
 * its buttons to voice service and server API calls. RenderVoiceWidget empties the host panel and
 * fills it again on each call. It adds a status line, then, when connected, a mic mode bar,
 * warnings, a pending group invite, a group roster and a nearby list, and finally mute and connect
 * or disconnect buttons. Peer rows come from AddVoicePeerRows, which shrinks to a count summary
 * when names are hidden. Group actions go through VoiceGroupActionAsync, which maps an action
 * string to one API call and turns error codes into localized text via VoiceGroupError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.Voice;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    private void RenderVoiceWidget(StackPanel host)
    {
        // Clearing first makes repeated renders replace the content rather than append to it; with
        // no voice service the panel is left empty.
        host.Children.Clear();
        var voice = App.Voice;
        if (voice == null) return;

        // The snapshot is read once, so every part of this render, including the button handlers
        // created below, works from the same state.
        var snap = voice.Snapshot;
        var font = (FontFamily)FindResource("NxFont");

        var state = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        state.Children.Add(new Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = (Brush)FindResource(VoiceStateTone(snap)),
            VerticalAlignment = VerticalAlignment.Center
        });
        state.Children.Add(new TextBlock
        {
            Text = VoiceStateText(snap),
            FontFamily = font,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("NxTextPrimary"),
            Margin = new Thickness(6, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        host.Children.Add(state);

        // This check runs after the status line is added, so the state stays visible, but no other
        // controls are added, not even the connect button.
        if (!IsVoiceFeatureUsable())
        {
            host.Children.Add(WidgetVisuals.EmptyState(Loc.T("Voice_Error_NotLicensed")));
            return;
        }

        if (snap.State == VoiceConnectionState.Connected)
        {
            var groupKey = VoiceRules.DisplayGroupKey(App.Settings.GroupPushToTalkKey);
            // Label precedence: muted wins, then the active talk channel (group before proximity),
            // then open mic mode, and otherwise push-to-talk with the configured key.
            var mode = snap.Muted ? Loc.T("Voice_Mic_Muted")
                : snap.TalkChannel == "group" ? Loc.T("Voice_Mic_SendingGroup")
                : snap.TalkChannel == "prox" ? Loc.T("Voice_Mic_SendingProximity")
                : App.Settings.VoiceMode == "open" ? Loc.T("Voice_Mic_OpenMic")
                : Loc.F("Voice_Mic_Ptt", VoiceRules.DisplayKey(App.Settings.PushToTalkKey));
            // Colour precedence differs from the label: muted is red, group channel is blue, any
            // other transmission is green (for example prox while transmitting), and idle is grey.
            var modeTone = snap.Muted ? "#E5585F" : snap.TalkChannel == "group" ? "#7AA2FF" : snap.Transmitting ? "#4FD69C" : "#7C8B98";
            // Passing null while muted leaves the level out of the bar; otherwise the mic level is
            // multiplied by 100 for display.
            host.Children.Add(WidgetVisuals.ThinBar("●", mode, snap.Muted ? null : snap.MicLevel * 100, "", modeTone));

            // Warns when the group push-to-talk key is held but the user is not in a group.
            if (snap.GroupPttDown && !snap.InGroup)
                host.Children.Add(WidgetVisuals.EmptyState(Loc.T("Voice_GroupPtt_NoGroup")));
            if (snap.DeviceFallback)
                host.Children.Add(WidgetVisuals.EmptyState(Loc.T("Voice_DeviceFallback")));
            if (!string.IsNullOrEmpty(snap.GroupInviteFrom))
                host.Children.Add(VoiceInviteRow(snap.GroupInviteFrom!, font));

            // Group members are sorted by name, ignoring case, so the roster order stays stable
            // between renders.
            var groupPeers = snap.Peers.Where(p => p.InGroup).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (groupPeers.Count > 0)
            {
                // Count + 1 includes the local user, so 3 group peers give a header count of 4;
                // the key suffix appears only when DisplayGroupKey returns a key.
                var header = Loc.F("Voice_Panel_Group", groupPeers.Count + 1) + (groupKey == null ? "" : " · " + Loc.F("Voice_Panel_GroupKey", groupKey));
                host.Children.Add(VoiceSectionTitle(header, font));
                AddVoicePeerRows(host, groupPeers, voice, font, true, 10);
            }

            // When nearby peers are hidden, the whole nearby section is replaced by the hearing
            // state message if there is one, or else a generic hidden notice.
            if (snap.NearbyHidden)
            {
                host.Children.Add(!string.IsNullOrEmpty(snap.HearingState)
                    ? WidgetVisuals.EmptyState(Loc.T(VoiceRules.MessageKey(snap.HearingState)!))
                    : WidgetVisuals.EmptyState(Loc.T("Voice_NearbyHidden")));
            }
            else
            {
                // Group members are left out so no peer appears in both lists; the loudest peers
                // come first.
                var nearby = snap.Peers.Where(p => p.Proximity && !p.InGroup).OrderByDescending(p => p.Volume).ToList();
                // The proximity heading is only needed to separate this list from a group section
                // above it.
                if (groupPeers.Count > 0)
                    host.Children.Add(VoiceSectionTitle(Loc.T("Voice_Panel_Proximity"), font));
                // A hearing state message takes priority over "nobody in range"; any nearby rows
                // are still added under it.
                if (!string.IsNullOrEmpty(snap.HearingState))
                    host.Children.Add(WidgetVisuals.EmptyState(Loc.T(VoiceRules.MessageKey(snap.HearingState)!)));
                else if (nearby.Count == 0)
                    host.Children.Add(WidgetVisuals.EmptyState(Loc.T("Voice_NobodyInRange")));
                AddVoicePeerRows(host, nearby, voice, font, false, 6);
            }
        }
        else if (snap.State == VoiceConnectionState.Disabled)
        {
            host.Children.Add(WidgetVisuals.EmptyState(Loc.T("Voice_WidgetHintOff")));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        if (snap.State == VoiceConnectionState.Connected)
        {
            var mute = new Button
            {
                Content = Loc.T(snap.Muted ? "Voice_Unmute" : "Voice_Mute"),
                Style = (Style)FindResource("NxSecondaryButtonStyle"),
                Height = 26,
                FontSize = PlayerMapLabelSize,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 6, 0)
            };
            // The toggle is based on snap.Muted as of this render, not on the service's state at
            // click time.
            mute.Click += async (_, _) => await voice.SetMutedAsync(!snap.Muted);
            actions.Children.Add(mute);
        }
        // Whether the single action button connects or disconnects depends on the connection state
        // and the voice-enabled setting; the handler keeps this choice from render time.
        var showDisconnect = VoiceRules.ShowsDisconnect(snap.State, App.Settings.VoiceEnabled);
        var action = new Button
        {
            Content = Loc.T(showDisconnect ? "Voice_Disconnect" : "Voice_Connect"),
            Style = (Style)FindResource(showDisconnect ? "NxGhostButtonStyle" : "NxPrimaryButtonStyle"),
            Height = 26,
            FontSize = PlayerMapLabelSize,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0)
        };
        action.Click += async (_, _) =>
        {
            if (showDisconnect)
                await voice.DisconnectAsync(true);
            else
                await voice.ConnectAsync();
        };
        actions.Children.Add(action);
        host.Children.Add(actions);
    }

    /// <summary>
    /// The effective name mode combines the user setting, the snapshot's NamesHidden flag (false
    /// when there is no voice service) and group membership; numbered names use a format callback,
    /// and the neutral label is the fallback.
    /// </summary>
    internal static string VoicePeerName(VoicePeerView peer) =>
        VoiceNames.Display(peer, VoiceNames.EffectiveMode(App.Settings.VoiceNameMode, App.Voice?.Snapshot.NamesHidden ?? false, peer.InGroup),
            n => Loc.F("Voice_Name_Numbered", new object[]{n}), Loc.T("Voice_Name_Neutral"))!;

    /// <summary>
    /// Section titles are upper-cased with invariant rules so the result does not depend on the
    /// current culture.
    /// </summary>
    private TextBlock VoiceSectionTitle(string text, FontFamily font) => new()
    {
        Text = text.ToUpperInvariant(), FontFamily = font, FontSize = 9.5, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 6, 0, 1), Foreground = (Brush)FindResource("NxTextMuted"), TextTrimming = TextTrimming.CharacterEllipsis
    };

    private void AddVoicePeerRows(StackPanel host, IReadOnlyList<VoicePeerView> peers, VoiceService voice, FontFamily font, bool group, int max)
    {
        // An empty list adds nothing, not even the hidden-mode summary.
        if (peers.Count == 0) return;
        // In hidden name mode, no rows or per-peer mute buttons are built; only the total count
        // and the number currently speaking (non-null Speaking) are shown, and the overflow line
        // is skipped.
        if (VoiceNames.Normalize(App.Settings.VoiceNameMode) == "hidden")
        {
            host.Children.Add(new TextBlock
            {
                Text = Loc.F("Voice_Panel_HiddenSummary", peers.Count, peers.Count(p => p.Speaking != null)),
                FontFamily = font, FontSize = PlayerMapLabelSize, Foreground = (Brush)FindResource("NxTextSecondary")
            });
            return;
        }
        foreach (var peer in peers.Take(max))
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The dot is filled blue for group speech, with the success brush for proximity
            // speech, and transparent otherwise; the outline shows only while silent, and its
            // colour tells whether audio is connected.
            var dot = new Ellipse
            {
                Width = 6,
                Height = 6,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = peer.Speaking == "group" ? new SolidColorBrush(Color.FromRgb(122, 162, 255)) : peer.Speaking == "prox" ? (Brush)FindResource("NxSuccess") : Brushes.Transparent,
                Stroke = (Brush)FindResource(peer.AudioConnected ? "NxTextMuted" : "NxBorderSubtle"),
                StrokeThickness = peer.Speaking == null ? 1 : 0,
                ToolTip = Loc.T(peer.Speaking != null ? "Voice_Panel_Speaking" : peer.AudioConnected ? "Voice_Panel_Connected" : "Voice_Panel_Connecting")
            };
            row.Children.Add(dot);
            var name = new TextBlock
            {
                Text = VoicePeerName(peer), FontFamily = font, FontSize = PlayerMapLabelSize,
                Foreground = (Brush)FindResource(peer.AudioConnected ? "NxTextSecondary" : "NxTextMuted"),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            // A locally muted peer shows the muted label; in the group list the button shows near
            // versus map-wide; in the nearby list it shows volume as a whole percent, for example
            // 0.734 becomes "73 %".
            var mute = new Button
            {
                Content = peer.LocallyMuted ? Loc.T("Voice_PeerMuted") : group ? Loc.T(peer.Proximity ? "Voice_Panel_Near" : "Voice_Panel_MapWide") : $"{Math.Round(peer.Volume * 100):0} %",
                Style = (Style)FindResource("NxGhostButtonStyle"),
                FontSize = 10,
                Height = 18,
                Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(6, 0, 0, 0),
                Foreground = (Brush)FindResource(peer.LocallyMuted ? "NxDanger" : "NxTextMuted"),
                ToolTip = Loc.T(peer.LocallyMuted ? "Voice_PeerUnmuteHint" : "Voice_PeerMuteHint")
            };
            var target = peer;
            // The click sends the fixed value 1 and flips LocallyMuted as it was when this row was
            // built.
            mute.Click += async (_, _) => await voice.SetPeerAudioAsync(target.PeerId, 1, !target.LocallyMuted);
            Grid.SetColumn(mute, 2);
            row.Children.Add(mute);
            host.Children.Add(row);
        }
        // When peers exceed the limit, a trailing line counts the rest, for example 14 peers with
        // a limit of 10 show 4 more.
        if (peers.Count > max)
            host.Children.Add(new TextBlock
            {
                Text = Loc.F("Voice_Panel_More", peers.Count - max), FontFamily = font, FontSize = 10,
                Foreground = (Brush)FindResource("NxTextMuted"), Margin = new Thickness(12, 1, 0, 0)
            });
    }

    // ---- Voice Groups ----------------------------------------------------

    private UIElement VoiceInviteRow(string from, FontFamily font)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 4, 0, 2) };
        wrap.Children.Add(new TextBlock
        {
            Text = Loc.F("Voice_Group_InviteFrom", from), FontFamily = font, FontSize = PlayerMapLabelSize,
            TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("NxTextPrimary")
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // Accept and decline buttons are built from one table of localization key, action string
        // and style.
        foreach (var (key, action, style) in new[]
        {
            ("Voice_Group_Accept", "accept", "NxPrimaryButtonStyle"),
            ("Voice_Group_Decline", "decline", "NxGhostButtonStyle")
        })
        {
            var b = new Button
            {
                Content = Loc.T(key), Style = (Style)FindResource(style), Height = 22, FontSize = 10.5,
                Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 6, 0)
            };
            b.Click += async (_, _) =>
            {
                // The button is disabled before the request so it cannot be clicked again while
                // the call runs; the returned group and error are discarded here.
                b.IsEnabled = false;
                await VoiceGroupActionAsync(action, null);
            };
            row.Children.Add(b);
        }
        wrap.Children.Add(row);
        return wrap;
    }

    internal async Task<(VoiceGroupStatusDto? Group, string? Error)> LoadVoiceGroupAsync()
    {
        // A missing API client is reported as a connection error in the tuple rather than thrown.
        if (App.AlvefenApi == null) return (null, Loc.T("Voice_Error_Connection"));
        var result = await App.AlvefenApi.GetVoiceGroupAsync(CancellationToken.None);
        // A result without an error yields its value; otherwise the error code is turned into
        // localized text and the group is null.
        return result.Error == null ? (result.Value, null) : (null, VoiceGroupError(result.Error.Code));
    }

    internal async Task<(VoiceGroupStatusDto? Group, string? Error)> VoiceGroupActionAsync(string action, string? peerId)
    {
        if (App.AlvefenApi == null) return (null, Loc.T("Voice_Error_Connection"));
        // Any action string not listed, including a misspelled one, falls through to leaving the
        // group; a null peerId is sent as an empty string.
        var result = action switch
        {
            "create" => await App.AlvefenApi.CreateVoiceGroupAsync(CancellationToken.None),
            "invite" => await App.AlvefenApi.InviteToVoiceGroupAsync(peerId ?? "", CancellationToken.None),
            "kick" => await App.AlvefenApi.KickFromVoiceGroupAsync(peerId ?? "", CancellationToken.None),
            "accept" => await App.AlvefenApi.AcceptVoiceGroupInviteAsync(CancellationToken.None),
            "decline" => await App.AlvefenApi.DeclineVoiceGroupInviteAsync(CancellationToken.None),
            _ => await App.AlvefenApi.LeaveVoiceGroupAsync(CancellationToken.None)
        };
        return result.Error == null ? (result.Value, null) : (null, VoiceGroupError(result.Error.Code));
    }

    /// <summary>
    /// Unknown or null codes fall back to the generic connection error message.
    /// </summary>
    internal static string VoiceGroupError(string? code) => code switch
    {
        "species_missing" => Loc.T("Voice_Group_Error_NoSpecies"),
        "species_mismatch" => Loc.T("Voice_Group_Error_Species"),
        "voice_target_in_other_group" => Loc.T("Voice_Group_Error_OtherGroup"),
        "voice_not_connected" => Loc.T("Voice_Group_NeedsConnection"),
        "voice_group_owner_required" => Loc.T("Voice_Group_Error_Owner"),
        "voice_target_not_found" => Loc.T("Voice_Group_Error_NotInRange"),
        "voice_invite_not_found" => Loc.T("Voice_Group_Error_InviteGone"),
        "voice_already_in_group" => Loc.T("Voice_Group_Error_AlreadyInGroup"),
        "voice_group_full" => Loc.T("Voice_Group_Error_Full"),
        "voice_update_required" => Loc.T("Voice_Group_Error_UpdateRequired"),
        "voice_target_update_required" => Loc.T("Voice_Group_Error_TargetUpdateRequired"),
        _ => Loc.T("Voice_Error_Connection")
    };
}
