/*
 * Builds the admin panel's team ticket action column, placeholder cards for the voice settings
 * that fill in later, and the weather cards with their editable cycle draft, jump-to-preset and
 * night brightness controls. The weather cycle is edited in a local draft (_weatherDraftFrom,
 * _weatherDraftEnabled, _weatherDraftLoop, _weatherDraftSteps) seeded from a WeatherPageState.
 * RenderWeatherCard builds the cards once, and RenderWeatherSteps rebuilds only the
 * _weatherStepsHost panel whenever the draft changes. Saving snapshots the draft, sets
 * _weatherSaving to disable the step actions, writes through AdminSessionHost, re-reads the page
 * state and reseeds the draft from it. The last helpers check host names against a fixed domain or
 * an allow-list, and open the web admin tab once its WebView core is ready.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using WPFTextBox = System.Windows.Controls.TextBox;
using Alvefen.Overlay.UpdateCore;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using FileDialog = Microsoft.Win32.FileDialog;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using FontWeight = System.Windows.FontWeight;
using Grid = System.Windows.Controls.Grid;
using CheckBox = System.Windows.Controls.CheckBox;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Key = System.Windows.Input.Key;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using ListBox = System.Windows.Controls.ListBox;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using RoutedEventHandler = System.Windows.RoutedEventHandler;
using TextBlock = System.Windows.Controls.TextBlock;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Visibility = System.Windows.Visibility;
using TextBox = System.Windows.Controls.TextBox;
using DrawingImage = System.Windows.Media.ImageSource;
using CornerRadius = System.Windows.CornerRadius;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using ImageSource = System.Windows.Media.ImageSource;
using MessageBox = System.Windows.MessageBox;
using Thickness = System.Windows.Thickness;
using TextWrapping = System.Windows.TextWrapping;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    /// <summary>
    /// Fills CurrentTarget with the action column for SelectedTeamConversation: player identity and
    /// profile button, status with close or reopen, delete, and up to eight of the player's other
    /// tickets.
    /// </summary>
    private void RenderTeamTicketActions()
    {
        var conv = SelectedTeamConversation;
        if (conv is null)
        {
            // No conversation is selected yet, so four placeholder rows of height 38 stand in for
            // the column and nothing else is drawn.
            Caption(AdminText.TicketManagement);
            LoadingRows(4, 38);
            return;
        }

        Caption(Loc.T("AdminTicket_Player"));
        // The heading falls back to the Steam id when the player name is null.
        CurrentTarget.Children.Add(new TextBlock
        {
            Text = conv.PlayerName ?? conv.PlayerSteamId,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = ResBrush("AdminHeadingTextBrush"),
        });
        CurrentTarget.Children.Add(new TextBlock
        {
            Text = $"{Loc.T("AdminTicket_SteamId")} {conv.PlayerSteamId}",
            FontSize = 11.5,
            FontFamily = (FontFamily)FindResource("AdminMonoFont"),
            Foreground = ResBrush("AdminMutedTextBrush"),
            Margin = new Thickness(0, 4, 0, 8),
        });
        var steamId = conv.PlayerSteamId;
        var profileBtn = new Button
        {
            Content = Loc.T("AdminTicket_FullPlayerProfile"),
            Style = Res("AdminSecondaryButtonStyle"),
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The handler is built from the Steam id read at render time, so the button stays bound to
        // this conversation's player.
        profileBtn.Click += OpenConversationPlayerHandler(steamId);
        CurrentTarget.Children.Add(profileBtn);

        Divider(S4, S4);

        Caption(AdminText.TicketStatus);
        CurrentTarget.Children.Add(TeamStatusBadge(conv.Status));
        // UpdatedAt is turned into a round-trip ("O") string because RelativeTime takes text
        // rather than a date value.
        CurrentTarget.Children.Add(new TextBlock
        {
            Text = string.Format(Loc.T("AdminTicket_LastActivity"), RelativeTime(conv.UpdatedAt.ToString("O"))),
            FontSize = 11.5,
            Foreground = ResBrush("AdminMutedTextBrush"),
            Margin = new Thickness(0, 8, 0, 0),
        });

        // Any status other than the exact string "closed" counts as open and gets a close button.
        // That button is not gated by CanManageTeamTickets, while reopen and delete are.
        if (conv.Status != "closed")
        {
            var id = conv.Id;
            var close = ApplyButton(Loc.T("AdminTicket_CloseConversation"), CloseConversationAction(id),
                "AdminSecondaryButtonStyle");
            close.Margin = new Thickness(0, 12, 0, 0);
            CurrentTarget.Children.Add(close);
        }
        else
        {
            // A ClosedBy of "player" picks the player text; any other value, including null, is
            // shown as closed by the team.
            CurrentTarget.Children.Add(new TextBlock
            {
                Text = Loc.T(conv.ClosedBy == "player" ? "AdminTicket_ClosedByPlayer" : "AdminTicket_ClosedByTeam"),
                FontSize = 11.5,
                Foreground = ResBrush("AdminMutedTextBrush"),
                Margin = new Thickness(0, 8, 0, 0),
            });
            if (CanManageTeamTickets())
            {
                var reopenId = conv.Id;
                var reopen = ApplyButton(Loc.T("AdminTicket_Reopen"), ReopenConversationAction(reopenId),
                    "AdminSecondaryButtonStyle");
                reopen.Margin = new Thickness(0, 12, 0, 0);
                CurrentTarget.Children.Add(reopen);
            }
        }

        // Delete is offered for open and closed tickets alike, but only when CanManageTeamTickets
        // passes.
        if (CanManageTeamTickets())
        {
            var deleteId = conv.Id;
            var delete = new Button
            {
                Content = Loc.T("AdminTicket_Delete"),
                Style = Res("AdminGhostButtonStyle"),
                Height = 30,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
            };
            // The fixed automation id lets UI automation find the delete button.
            AutomationProperties.SetAutomationId(delete, "AdminTeamTicketDelete");
            // The handler is given the button itself as well as the conversation id.
            delete.Click += DeleteConversationHandler(delete, deleteId);
            CurrentTarget.Children.Add(delete);
        }

        Divider(S4, S4);
        // A null inbox is treated as empty. The caption counts the full filtered list, while the
        // loop below draws at most eight rows, so the caption can read 12 above only 8 buttons.
        var others = (_teamInbox ?? Array.Empty<OverlayAdminConversationDto>())
            .Where(OtherConversationsOfPlayer(conv))
            .ToList();
        Caption(string.Format(Loc.T("AdminTicket_PreviousTickets"), others.Count));
        if (others.Count == 0)
        {
            Help(Loc.T("AdminTicket_NoPreviousTickets"));
        }

        foreach (var o in others.Take(8))
        {
            var otherId = o.Id;
            // Number is zero-padded to four digits: ticket 42 shows as T-0042, while 12345 keeps
            // all five digits.
            var row = new Button
            {
                Content = $"T-{o.Number:0000} · {o.Subject}",
                Style = Res("AdminGhostButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = 28,
            };
            row.Click += SelectOtherConversationHandler(otherId);
            CurrentTarget.Children.Add(row);
        }
    }

    /// <summary>
    /// Puts a loading card into the slot at once and starts the load without awaiting it. The
    /// request ticket goes to the loader together with the slot it fills later.
    /// </summary>
    private void RenderVoiceSettingsCard(StackPanel slot, LatestRequestGate.RequestTicket ticket)
    {
        LoadingCard(slot, Loc.T("AdminUi_Voice_Title"));
        _ = LoadVoiceSettingsCardAsync(slot, ticket);
    }

    /// <summary>
    /// Same pattern for voice groups: the placeholder goes in first, then the fill runs unawaited
    /// with the ticket and slot.
    /// </summary>
    private void RenderVoiceGroupsCard(StackPanel slot, LatestRequestGate.RequestTicket ticket)
    {
        LoadingCard(slot, Loc.T("AdminUi_VoiceGroups_Title"));
        _ = FillVoiceGroupsCardAsync(ticket, slot);
    }

    // 'weather' draft helpers. Dirty is a comparison of the draft against the
    // page state it was seeded from - never a flag a keystroke could get wrong.
    private bool WeatherDirty => _weatherDraftFrom is { } from
        && (from.CycleEnabled != _weatherDraftEnabled
            || from.Loop != _weatherDraftLoop
            || !from.Steps.SequenceEqual(_weatherDraftSteps));

    /// <summary>
    /// Seeds the draft from a page state and records that state as the baseline WeatherDirty
    /// compares against. Steps are copied into a new list, so adding, removing or replacing draft
    /// steps leaves state.Steps untouched.
    /// </summary>
    private void ResetWeatherDraft(WeatherPageState state)
    {
        _weatherDraftFrom = state;
        _weatherDraftEnabled = state.CycleEnabled;
        _weatherDraftLoop = state.Loop;
        _weatherDraftSteps = state.Steps.ToList();
    }

    /// <summary>
    /// Builds up to three cards: the cycle editor, a jump-to-preset card when JumpToWeather is
    /// verified and presets exist, and a night brightness card when SetNightBrightness is verified.
    /// Each capability is checked once, before anything is drawn.
    /// </summary>
    private void RenderWeatherCard(WeatherPageState? state, string? errorCode)
    {
        var canConfig = Verified(AdminCapability.SetWeatherCycleConfig);
        var canJump = Verified(AdminCapability.JumpToWeather);
        var canBrightness = Verified(AdminCapability.SetNightBrightness);

        BeginCard();
        SectionHeader(AdminText.Weather, AdminText.WeatherSubtitle);

        // With no state there is nothing to edit. The cycle card shows the notice for errorCode,
        // and the jump and brightness cards are skipped.
        if (state is null)
        {
            StateNotice(errorCode);
            EndCard();
            return;
        }

        // A clean draft follows the latest island state; a dirty one is kept,
        // so toggling and tab-switching never loses an edit.
        if (_weatherDraftFrom is null || !WeatherDirty)
        {
            // Reseeding makes this state the new baseline, so a draft that matches the refreshed
            // state stays clean.
            ResetWeatherDraft(state);
        }

        Caption(WeatherTexts.LoopTitle);
        Hint(WeatherTexts.LoopHint);
        // Toggling updates only the draft field and rebuilds the steps host, which holds the dirty
        // badge and the Save and Discard enablement. The switches themselves are not rebuilt.
        CurrentTarget.Children.Add(WeatherSwitch(WeatherTexts.Enabled, WeatherTexts.EnabledHint,
            _weatherDraftEnabled, canConfig, v => { _weatherDraftEnabled = v; RenderWeatherSteps(state, canConfig); }));
        CurrentTarget.Children.Add(WeatherSwitch(WeatherTexts.Loop, WeatherTexts.LoopSwitchHint,
            _weatherDraftLoop, canConfig, v => { _weatherDraftLoop = v; RenderWeatherSteps(state, canConfig); }));

        // A fresh host is created on each card render and stored in _weatherStepsHost, so later
        // step rebuilds target the panel currently on screen.
        _weatherStepsHost = new StackPanel();
        CurrentTarget.Children.Add(_weatherStepsHost);
        RenderWeatherSteps(state, canConfig);

        // Without the config capability the switches and step fields are disabled, and this hint
        // gives the reason.
        if (!canConfig)
        {
            NotVerifiedHint(AdminCapability.SetWeatherCycleConfig);
        }

        EndCard();

        // Presets[0] is used as the default selection, so the card is only built when the list is
        // non-empty.
        if (canJump && state.Presets.Count > 0)
        {
            BeginCard();
            SectionHeader(WeatherTexts.NowTitle);
            Hint(WeatherTexts.NowHint);
            var preset = Select(state.Presets.Select(p => (p, AdminText.WeatherPresetLabel(p))), state.Presets[0], 220);
            // The transition box starts at 30 and accepts numbers only. JumpToWeatherAsync reads
            // the chosen preset and this box at click time.
            var transitionBox = AdminNumber.Numeric(InputBox("30", width: 96));
            var jumpRow = new WrapPanel();
            jumpRow.Children.Add(Field(WeatherTexts.Preset, preset));
            jumpRow.Children.Add(Field(WeatherTexts.Transition, transitionBox));
            var go = ApplyButton(WeatherTexts.NowButton, () => JumpToWeatherAsync(state, preset, transitionBox),
                "AdminPrimaryButtonStyle");
            go.Margin = new Thickness(0, 22, 8, 0);
            go.VerticalAlignment = VerticalAlignment.Top;
            jumpRow.Children.Add(go);
            CurrentTarget.Children.Add(jumpRow);
            EndCard();
        }

        if (canBrightness)
        {
            BeginCard();
            SectionHeader(WeatherTexts.Brightness);
            // The checkbox starts from NightBrightnessEnabled, and the value box is editable only
            // while it is checked.
            var fixedSwitch = new CheckBox
            {
                Content = WeatherTexts.BrightnessFixed,
                IsChecked = state.NightBrightnessEnabled,
                Margin = new Thickness(0, 0, 0, 12),
            };
            CurrentTarget.Children.Add(fixedSwitch);
            // The value is shown in invariant culture with one or two decimals: 1 shows as "1.0",
            // 0.5 as "0.5", 1.25 as "1.25", and 1.256 rounds to "1.26".
            var valueBox = AdminNumber.Numeric(
                InputBox(state.NightBrightnessValue.ToString("0.0#", CultureInfo.InvariantCulture), width: 96));
            var brightnessRow = new WrapPanel();
            brightnessRow.Children.Add(Field(WeatherTexts.BrightnessValue, valueBox));
            var save = ApplyButton(WeatherTexts.Save, () => SaveNightBrightnessAsync(state, fixedSwitch, valueBox), "AdminPrimaryButtonStyle");
            save.Margin = new Thickness(0, 22, 8, 0);
            save.VerticalAlignment = VerticalAlignment.Top;
            brightnessRow.Children.Add(save);
            CurrentTarget.Children.Add(brightnessRow);

            // The null-forgiving cast requires valueBox to have a UIElement parent by now, which
            // the Field wrapper above gives it.
            void SyncBrightnessFields()
            {
                (valueBox.Parent as UIElement)!.Visibility = Visibility.Visible;
                valueBox.IsEnabled = fixedSwitch.IsChecked == true;
            }
            // BindNightBrightnessValueBox links the checkbox and the box, and the local sync then
            // runs once to set the initial visibility and enabled state.
            BindNightBrightnessValueBox(fixedSwitch, valueBox);
            SyncBrightnessFields();
            EndCard();
        }
    }

    /// <summary>
    /// Builds a two-column row: a switch-styled checkbox in an auto-width column, and a label with
    /// a wrapped hint filling the rest. The callback runs on Click, which WPF raises for user
    /// toggles. An unchecked or indeterminate state is passed as false.
    /// </summary>
    private FrameworkElement WeatherSwitch(string label, string hint, bool value, bool enabled, Action<bool> changed)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var toggle = new CheckBox
        {
            Style = Res("NxSwitchStyle"),
            IsChecked = value,
            IsEnabled = enabled,
            VerticalAlignment = VerticalAlignment.Center,
        };
        toggle.Click += (_, _) => changed(toggle.IsChecked == true);
        grid.Children.Add(toggle);
        var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = label, Style = Res("AdminLabelStyle") });
        text.Children.Add(new TextBlock { Text = hint, Style = Res("AdminHelpStyle"), FontSize = 11, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>
    /// Clears and refills only _weatherStepsHost: a step count caption, one row per draft step,
    /// then, with config rights, Add, Discard and Save plus an Unsaved badge when the draft is
    /// dirty. It returns quietly if no card has created a host yet.
    /// </summary>
    private void RenderWeatherSteps(WeatherPageState state, bool canConfig)
    {
        if (_weatherStepsHost is null)
        {
            return;
        }
        _weatherStepsHost.Children.Clear();
        // The host stays on _cardTargets for the whole rebuild. The finally pops it even on the
        // early return for read-only users, so the stack stays balanced.
        _cardTargets.Push(_weatherStepsHost);
        try
        {
            Caption(string.Format(AdminText.WeatherSteps, _weatherDraftSteps.Count), 12);
            if (_weatherDraftSteps.Count == 0)
            {
                Help(WeatherTexts.NoSteps);
            }
            for (var index = 0; index < _weatherDraftSteps.Count; index++)
            {
                _weatherStepsHost.Children.Add(WeatherStepRow(state, index, canConfig));
            }
            if (!canConfig)
            {
                return;
            }
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Appends a step with an empty preset and the default numbers, then rebuilds the list.
            // The button is disabled while a save is running.
            actions.Children.Add(StyledButton(WeatherTexts.AddStep, "AdminSecondaryButtonStyle",
                () => { _weatherDraftSteps.Add(new WeatherStep("", 600, 60, 100)); RenderWeatherSteps(state, canConfig); return Task.CompletedTask; },
                !_weatherSaving));
            // Discard reseeds from the baseline state and rebuilds the whole server section. This
            // is needed because the two switches live outside the steps host and would otherwise
            // keep the discarded values.
            actions.Children.Add(StyledButton(WeatherTexts.Discard, "AdminSecondaryButtonStyle",
                () => { ResetWeatherDraft(state); ShowServerSection(); return Task.CompletedTask; },
                WeatherDirty && !_weatherSaving));
            // Save and Discard are enabled only when the draft differs from its baseline and no
            // save is in flight.
            actions.Children.Add(StyledButton(WeatherTexts.Save, "AdminPrimaryButtonStyle",
                () => SaveWeatherCycleAsync(state), WeatherDirty && !_weatherSaving));
            if (WeatherDirty)
            {
                actions.Children.Add(StatusBadge(BadgeKind.Warning, WeatherTexts.Unsaved));
            }
            _weatherStepsHost.Children.Add(actions);
        }
        finally
        {
            _cardTargets.Pop();
        }
    }

    /// <summary>
    /// Builds one step's card: a header with up, down and remove buttons (config only), then the
    /// preset, hold, transition and chance fields. Handlers capture index and act on that position
    /// in _weatherDraftSteps. Each move or removal rebuilds every row, so the captured indexes stay
    /// current.
    /// </summary>
    private FrameworkElement WeatherStepRow(WeatherPageState state, int index, bool canConfig)
    {
        var step = _weatherDraftSteps[index];
        var card = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 12),
        };
        var header = new WrapPanel();
        header.Children.Add(new TextBlock
        {
            Text = string.Format(WeatherTexts.Step, index + 1),
            Style = Res("AdminLabelStyle"),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        });
        if (canConfig)
        {
            // Up is disabled on the first row and down on the last; remove is always enabled.
            header.Children.Add(StepMoveButton("↑", WeatherTexts.Up, index > 0, () => MoveWeatherStep(state, index, -1)));
            header.Children.Add(StepMoveButton("↓", WeatherTexts.Down, index < _weatherDraftSteps.Count - 1, () => MoveWeatherStep(state, index, +1)));
            header.Children.Add(StepMoveButton("✕", WeatherTexts.Remove, true, () => RemoveWeatherStep(state, index)));
        }
        card.Children.Add(header);

        // An empty preset string maps to no selection, and the field then shows the pick-a-preset
        // prompt.
        var preset = Select(state.Presets.Select(p => (p, AdminText.WeatherPresetLabel(p))),
            step.Preset.Length > 0 ? step.Preset : null, PaletteChipsMinWidth);
        preset.IsEnabled = canConfig;
        // A null selection is ignored. Steps are records, so a changed field is stored by
        // replacing the list element with a with-copy, never by mutating the step in place.
        preset.SelectionChanged += (_, _) =>
        {
            if (preset.SelectedValueKey is { } value)
            {
                _weatherDraftSteps[index] = _weatherDraftSteps[index] with { Preset = value };
                RenderWeatherSteps(state, canConfig);
            }
        };
        // Hold is stored in seconds but edited in whole minutes: 600 s shows 10. Math.Round sends
        // midpoints to the even number, so 90 s (1.5) and 150 s (2.5) both show 2.
        var hold = AdminNumber.Numeric(InputBox(Math.Round(step.HoldSec / 60d).ToString(CultureInfo.InvariantCulture), width: 80));
        var transition = AdminNumber.Numeric(InputBox(step.TransitionSec.ToString(CultureInfo.InvariantCulture), width: 80));
        var chance = AdminNumber.Numeric(InputBox(step.Chance.ToString(CultureInfo.InvariantCulture), width: 70));
        foreach (var box in new[] { hold, transition, chance })
        {
            box.IsEnabled = canConfig;
        }
        // Each box commits on focus loss. Text that fails to parse leaves the step unchanged; for
        // hold, TryMinutes yields the seconds stored in HoldSec. The list then rebuilds unless
        // focus moved to another box in the steps host.
        hold.LostFocus += (_, _) => { if (WeatherTexts.TryMinutes(hold.Text, out var sec)) _weatherDraftSteps[index] = _weatherDraftSteps[index] with { HoldSec = sec }; RenderWeatherStepsUnlessEditing(state, canConfig); };
        // Transition and chance accept invariant-culture integers with surrounding spaces trimmed.
        transition.LostFocus += (_, _) => { if (int.TryParse(transition.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sec)) _weatherDraftSteps[index] = _weatherDraftSteps[index] with { TransitionSec = sec }; RenderWeatherStepsUnlessEditing(state, canConfig); };
        chance.LostFocus += (_, _) => { if (int.TryParse(chance.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pct)) _weatherDraftSteps[index] = _weatherDraftSteps[index] with { Chance = pct }; RenderWeatherStepsUnlessEditing(state, canConfig); };

        var fields = new WrapPanel();
        fields.Children.Add(Field(WeatherTexts.Preset, preset, step.Preset.Length == 0 ? WeatherTexts.PickPreset : null));
        fields.Children.Add(Field(WeatherTexts.Hold, hold));
        fields.Children.Add(Field(WeatherTexts.Transition, transition));
        fields.Children.Add(Field(WeatherTexts.Chance, chance));
        card.Children.Add(fields);
        return card;
    }

    /// <summary>
    /// Returns 0 for any text that is not an invariant integer after trimming: "abc" and "" give 0,
    /// while " 42 " gives 42.
    /// </summary>
    private static int ParseInt(string text)
        => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    // Rebuilding while focus moves to another step field would discard that box.
    private void RenderWeatherStepsUnlessEditing(WeatherPageState state, bool canConfig)
    {
        // If the newly focused TextBox sits inside the steps host, the rebuild is skipped. The
        // draft already holds the parsed value, and it appears on the next rebuild.
        if (Keyboard.FocusedElement is TextBox box && _weatherStepsHost?.IsAncestorOf(box) == true)
        {
            return;
        }
        RenderWeatherSteps(state, canConfig);
    }

    // One weather write, confirmed by re-reading the GET.
    private async Task SaveWeatherCycleAsync(WeatherPageState state)
    {
        // Validation runs before the capability guard, and a non-null reason is shown as an error
        // toast.
        var reason = AdminEditRules.ValidateWeatherCycle(_weatherDraftEnabled, _weatherDraftSteps, state.Presets);
        if (reason is not null)
        {
            // Validation failure: inline feedback only - no write.
            ToastWindow.ShowMessage(this, reason, error: true);
            return;
        }
        if (!Guard(AdminCapability.SetWeatherCycleConfig))
        {
            return;
        }
        // The draft is snapshotted before any await, so later edits cannot change what is written
        // or what the re-read is compared against.
        var enabled = _weatherDraftEnabled;
        var loop = _weatherDraftLoop;
        var steps = _weatherDraftSteps.ToList();
        // The saving flag disables Add, Discard and Save on this immediate rebuild. canConfig is
        // passed as true because Guard has just passed.
        _weatherSaving = true;
        RenderWeatherSteps(state, canConfig: true);
        try
        {
            var result = await AdminSessionHost.SaveWeatherCycleAsync(enabled, loop, steps, _closed.Token);
            // A failed write leaves the draft as it is, so the edits remain for another try; the
            // finally still clears the saving flag.
            if (!result.Success)
            {
                ToastWindow.ShowMessage(this, DescribeAdminWriteError(result.ErrorCode), error: true);
                return;
            }
            // Re-read the GET - never trust the POST response.
            var (reread, _) = await AdminSessionHost.ReadWeatherPageStateAsync(_closed.Token);
            // Success needs both a non-null re-read and WeatherCycleApplied matching the snapshot;
            // anything else shows the not-applied toast as an error.
            var applied = reread is not null && AdminEditRules.WeatherCycleApplied(enabled, loop, steps, reread);
            ToastWindow.ShowMessage(this, applied ? WeatherTexts.Saved : WeatherTexts.NotApplied, error: !applied);
            // The draft is reseeded from the re-read even when it does not match, so the editor
            // shows what the server now holds. A failed re-read keeps the current draft.
            if (reread is not null)
            {
                ResetWeatherDraft(reread);
            }
        }
        finally
        {
            _weatherSaving = false;
            // The server section is rebuilt only while that tab is still shown and the window is
            // not closing. The rebuild also refreshes the switches from the reseeded draft.
            if (_tab is "Server" && !_closed.IsCancellationRequested)
            {
                ShowServerSection();
            }
        }
    }

    // ----- WebAdmin -----

    // Exact host or subdomain match (not Contains), so a look-alike host that
    // merely contains an allowed name does not pass.
    internal static bool IsAldaDexHost(string host) =>
        host.Equals("aldadex.eu", StringComparison.OrdinalIgnoreCase)
        || host.EndsWith(".aldadex.eu", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applies the same exact-or-subdomain rule to each entry of AllowedHostSuffixes. Because a dot
    /// is prepended, an entry "s" matches "s" and "a.s" but not "as".
    /// </summary>
    internal static bool IsAllowedHost(string host) => AllowedHostSuffixes.Any(suffix =>
        host.Equals(suffix, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Does nothing once the web admin is ready, so reselecting the tab leaves the current page
    /// alone. Otherwise the error panel is hidden before each attempt, and navigation home happens
    /// only if the WebView core came up.
    /// </summary>
    private async Task OnWebAdminTabSelectedAsync()
    {
        if (_webAdminReady)
        {
            return;
        }
        _webAdminError.Visibility = Visibility.Collapsed;
        if (await EnsureWebViewCoreAsync())
        {
            NavigateHome();
        }
    }

}
