/*
 * Supplies part of the admin panel window: number parsing that accepts either decimal separator,
 * mapping of admin error codes to display text, an apply-button factory, the group-limits card,
 * the diagnostics cards and the Ctrl+K command palette. The cards are built by calling BeginCard,
 * adding controls through helpers that write into CurrentTarget, and finishing with EndCard.
 * Writes and probes go through AdminSessionHost and are cancelled by the window's _closed token.
 * The palette keeps its own state across calls: the rendered rows, the highlight index, the
 * element to refocus, and whether it hid the web-admin browser. OpenPalette sets this state and
 * ClosePalette resets it. InitCommandPalette must run once to wire the keyboard and resize
 * handlers that drive the palette.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DependencyObject = System.Windows.DependencyObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using FormsApplication = System.Windows.Forms.Application;
using FormsClipboard = System.Windows.Forms.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using IDataObject = System.Windows.IDataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using PlacementMode = System.Windows.Controls.Primitives.PlacementMode;
using RadioButton = System.Windows.Controls.RadioButton;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using SizeChangedEventArgs = System.Windows.SizeChangedEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using TextWrapping = System.Windows.TextWrapping;
using Thickness = System.Windows.Thickness;
using ToolTip = System.Windows.Controls.ToolTip;
using Panel = System.Windows.Controls.Panel;
using UserControl = System.Windows.Controls.UserControl;
using WpfExplorer = System.Diagnostics.Process;

namespace Alvefen.Overlay
{
    public partial class AdminPanelWindow
    {
        /// <summary>
        /// Accepts either a comma or a dot as the decimal separator. For example, "1,5" becomes
        /// "1.5", which parses to 1.5. It is then parsed with the invariant culture and
        /// NumberStyles.Float, so signs, exponents and surrounding whitespace are allowed but
        /// thousands separators are not.
        /// </summary>
        internal static bool TryParseLocaleTolerantDouble(string text, out double value)
        {
            var s = text.Trim();
            // When both separators appear, as in "1.234,5", there is no way to tell which one is
            // the decimal point, so the input is rejected with value 0.
            if (s.Contains(',') && s.Contains('.'))
            {
                value = 0;
                return false;
            }

            // Every comma is replaced, so "1,2,3" becomes "1.2.3", and the invariant parse then
            // fails.
            var normalized = s.Contains(',') ? s.Replace(',', '.') : s;
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        internal static bool TryParseDouble(string text, out double value) => TryParseLocaleTolerantDouble(text, out value);

        /// <summary>
        /// Returns null instead of a flag, so callers can treat unparsable text as an absent value.
        /// </summary>
        internal static double? TryParseDoubleOrNull(string text)
        {
            return TryParseDouble(text, out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Maps the fixed set of admin write codes to localized texts. Any other code, including
        /// null, falls through to the generic rejected text.
        /// </summary>
        internal static string DescribeAdminWriteError(string code)
        {
            return code switch
            {
                "capability_unavailable" => AdminText.ErrorActionUnavailable,
                "session_missing" => AdminText.ErrorSessionExpired,
                "server_context_mismatch" => AdminText.ErrorServerContext,
                "target_invalid" => AdminText.ErrorTargetInvalid,
                "validation_failed" => AdminText.ErrorValidation,
                "online_required" => AdminText.ErrorOnlineRequired,
                "unexpected_response" => AdminText.ErrorUnexpected,
                "network_error" => AdminText.ErrorNetwork,
                "action_rejected" => AdminText.ErrorRejected,
                "permission_denied" => AdminText.ErrorOwnerOnly,
                "read_state_missing" => AdminText.ErrorReadStateMissing,
                _ => AdminText.ErrorRejected,
            };
        }

        /// <summary>Describe an admin action error code; unknown codes are shown as the service's own text,
        /// clipped to 200 characters.</summary>
        internal static string DescribeActionError(string code)
        {
            // Blank codes and codes listed as known use the fixed mapping. Anything else is
            // treated as a free-text message from the service and shown inside ErrorAldaDexText.
            if (string.IsNullOrWhiteSpace(code) || AdminActionErrorCodes.IsKnown(code))
            {
                return DescribeAdminWriteError(code);
            }

            var trimmed = code.Trim();
            // For example, a 250-character message is cut to its first 200 characters followed by
            // " …". A message of 200 characters or fewer is shown as is.
            var clipped = trimmed.Length > 200 ? trimmed.Substring(0, 200) + " …" : trimmed;
            return string.Format(AdminText.ErrorAldaDexText, clipped);
        }

        /// <summary>
        /// The button is disabled while onClick runs, so a second click cannot start a second run.
        /// The finally block re-enables it even when onClick throws.
        /// </summary>
        private Button ApplyButton(string text, Func<Task> onClick, string styleKey = "AdminPrimaryButtonStyle")
        {
            var button = new Button { Content = text, Style = Res(styleKey), Margin = new Thickness(0, 4, 8, 0) };
            button.Click += async (_, _) =>
            {
                button.IsEnabled = false;
                try
                {
                    await onClick();
                }
                finally
                {
                    button.IsEnabled = true;
                }
            };
            return button;
        }

        /// <summary>
        /// Skips the refresh when there is no session host or one is already running. The flag is
        /// set before the un-awaited call, so navigations that arrive in the meantime are ignored.
        /// </summary>
        private void OnUserNavigatedInWebAdmin()
        {
            if (AdminSessionHost == null || _sessionRefreshInFlight)
            {
                return;
            }

            _sessionRefreshInFlight = true;
            RefreshAfterUserNavigationAsync();
        }

        /// <summary>
        /// Clears the cached capability player and player page, so the next render loads them
        /// again. The in-flight flag is always cleared in the finally block. Because the only await
        /// is an already-completed task, the method runs to the end synchronously.
        /// </summary>
        private async Task RefreshAfterUserNavigationAsync()
        {
            try
            {
                _capabilitiesSteamId = null;
                _playerPageFor = null;
                await Task.CompletedTask;
            }
            finally
            {
                _sessionRefreshInFlight = false;
            }

            if (_closed.IsCancellationRequested)
            {
                return;
            }

            // Re-renders Support only when its ticket list is showing. An open ticket is left
            // undisturbed.
            if (_tab == "Support" && _selectedTicket == null)
            {
                RenderSupport();
            }
        }

        #region Group limits

        /// <summary>
        /// Draws the group-limits editor as one table row per species. Each row has a "custom"
        /// checkbox and a cap box, and the cap box is editable only while that row's checkbox is
        /// checked. With no state, the card shows just a notice for errorCode. Without the verified
        /// SetGroupLimits capability, the table is shown without an apply button.
        /// </summary>
        private void RenderGroupLimitsCard(GroupLimitsPageState? state, string? errorCode)
        {
            BeginCard();
            SectionHeader(AdminText.GroupLimits, AdminText.GroupLimitsSubtitle);
            if (state == null)
            {
                StateNotice(errorCode);
                EndCard();
                return;
            }

            var enabledToggle = new CheckBox
            {
                Content = AdminText.GroupLimitsEnabled,
                IsChecked = state.Enabled,
                Margin = new Thickness(0, 0, 0, S4),
            };
            CurrentTarget.Children.Add(enabledToggle);

            var columns = new[]
            {
                (Header: AdminText.Species, Width: new GridLength(1, GridUnitType.Star)),
                (Header: AdminText.GroupLimitsCustom, Width: new GridLength(120)),
                (Header: AdminText.GroupLimitsMax, Width: new GridLength(150)),
            };
            TableHeader(columns);
            var rowBoxes = new Dictionary<string, (CheckBox Active, TextBox Cap)>();
            foreach (var species in state.Species)
            {
                // A species with no rule entry is shown as inactive with a cap of 0.
                var rule = state.Rules.GetValueOrDefault(species, new GroupLimitsSpeciesRule(false, 0));
                var activeBox = new CheckBox
                {
                    IsChecked = rule.Active,
                    ToolTip = AdminText.GroupLimitsCustomTooltip,
                };
                // The cap is formatted with the invariant culture, so it reads back through the
                // same number helpers.
                var capBox = AdminNumber.Numeric(InputBox(rule.Cap.ToString(CultureInfo.InvariantCulture), 80));
                activeBox.Checked += (_, _) => capBox.IsEnabled = true;
                activeBox.Unchecked += (_, _) => capBox.IsEnabled = false;
                capBox.IsEnabled = rule.Active;
                TableRow(columns, new UIElement[] { Cell(species), activeBox, capBox }, null, false);
                // The apply handler captures these controls by species and reads their values only
                // when it is clicked.
                rowBoxes[species] = (activeBox, capBox);
            }

            if (!Verified(AdminCapability.SetGroupLimits))
            {
                NotVerifiedHint(AdminCapability.SetGroupLimits);
                EndCard();
                return;
            }

            // The loop validates every row, each cap within 0 to 100, and does not stop at the
            // first bad row. Any failure aborts the apply before the confirmation dialog is shown.
            var applyButton = ApplyButton(AdminText.ApplyGroupLimits, async () =>
            {
                var rules = new Dictionary<string, GroupLimitsSpeciesRule>();
                var ok = true;
                foreach (var (species, row) in rowBoxes)
                {
                    var capLimit = AdminNumber.TryRead(row.Cap, 0, 100, true, out var cap);
                    ok &= capLimit;
                    if (!capLimit)
                    {
                        continue;
                    }
                    // Only an explicit check makes a rule active; an unset (null) checkbox counts
                    // as inactive. The validated cap is cast to int.
                    rules[species] = new GroupLimitsSpeciesRule(row.Active.IsChecked == true, (int)cap);
                }

                if (!ok)
                {
                    return;
                }

                if (!ConfirmDialogWindow.Ask(this, AdminText.GroupLimitsConfirmTitle, AdminText.GroupLimitsConfirmText, AdminText.Apply, AdminText.Cancel))
                {
                    return;
                }
                // The capability is checked again after the dialog closes, immediately before the
                // write.
                if (!Guard(AdminCapability.SetGroupLimits))
                {
                    return;
                }

                // Sends the originally loaded state together with the edited toggle and rules.
                // Closing the window cancels the request through _closed.
                var result = await AdminSessionHost!.ApplyGroupLimitsEditAsync(state, enabledToggle.IsChecked == true, rules, _closed.Token);
                await ReportServerWriteResultAsync(result, AdminText.Saved);
            }, "AdminWarningButtonStyle");
            applyButton.Margin = new Thickness(0, S4, 8, 0);
            CurrentTarget.Children.Add(applyButton);
            EndCard();
        }

        #endregion

        #region Diagnostics
        /// <summary>
        /// Builds two diagnostics cards, one for session status and one for capabilities. It
        /// returns without output when there is no session host or the Diagnostics area is not
        /// allowed.
        /// </summary>
        private async Task AppendAdminDiagnosticsAsync()
        {
            var host = AdminSessionHost;
            if (host == null)
            {
                return;
            }

            if (!Allowed(AdminArea.Diagnostics))
            {
                return;
            }

            BeginCard();
            SectionHeader(Loc.T("AdminUi_Diag_SessionTitle"), Loc.T("AdminUi_Diag_SessionHint"));
            AdminSessionStatus status;
            try
            {
                status = await host.GetStatusAsync(_closed.Token);
            }
            catch
            {
                // If the status call fails, every state becomes Unknown, the server id is taken
                // from the window context, and WebViewInitialized is false.
                status = new AdminSessionStatus(AdminAuthenticationState.Unknown, AdminServerContextState.Unknown, null, _context.AldaDexServerId, null, false);
            }

            // This line reads AdminSessionHost again at render time, not the local host captured
            // above.
            DiagnosticLine(Loc.F("AdminUi_Diag_SessionHost", AdminSessionHost != null ? Loc.T("AdminUi_Diag_Ready") : Loc.T("AdminUi_Diag_Missing")));
            DiagnosticLine(Loc.F("AdminUi_Diag_WebViewInitialized", status.WebViewInitialized ? AdminText.Yes : AdminText.No));
            DiagnosticLine(Loc.F("AdminUi_Diag_CurrentUrl", status.CurrentWebViewUrl ?? Loc.T("AdminUi_Diag_None")));
            var authText = status.Authentication switch
            {
                AdminAuthenticationState.Authenticated => Loc.T("AdminUi_Diag_StateAuthenticated"),
                AdminAuthenticationState.NotAuthenticated => Loc.T("AdminUi_Diag_StateNotAuthenticated"),
                _ => Loc.T("AdminUi_Diag_StateUnknown"),
            };
            DiagnosticLine(Loc.F("AdminUi_Diag_Authenticated", authText));
            var ctxText = status.ServerContext switch
            {
                AdminServerContextState.Matched => Loc.T("AdminUi_Diag_StateMatched"),
                AdminServerContextState.Mismatch => Loc.T("AdminUi_Diag_StateMismatch"),
                _ => Loc.T("AdminUi_Diag_StateUnknown"),
            };
            DiagnosticLine(Loc.F("AdminUi_Diag_ServerContext", ctxText));
            DiagnosticLine(Loc.F("AdminUi_Diag_ResolvedServerId", status.ResolvedAldaDexServerId ?? Loc.T("AdminUi_Diag_StateUnknown")));
            DiagnosticLine(Loc.F("AdminUi_Diag_SelectedServerId", _context.ServerId));
            EndCard();

            BeginCard();
            SectionHeader(Loc.T("AdminUi_Diag_CapabilityTitle"));
            // Capabilities are probed only when the session is authenticated, the server context
            // matches, and at least one player is loaded.
            if (status.Authentication == AdminAuthenticationState.Authenticated && status.ServerContext == AdminServerContextState.Matched && _data.Count > 0)
            {
                // Prefers an online player as the probe target and falls back to the first loaded
                // player.
                var probePlayer = _data.FirstOrDefault(p => p.Online) ?? _data[0];
                DiagnosticLine(Loc.F("AdminUi_Diag_ProbePlayer", probePlayer.SteamId));
                try
                {
                    // Probe failures are swallowed. The lines below then report whatever the
                    // host's Last* counters and capability maps currently hold.
                    await host.RefreshCapabilitiesAsync(probePlayer.SteamId, _closed.Token);
                }
                catch
                {
                }

                DiagnosticLine(Loc.F("AdminUi_Diag_PlayerPage", host.LastPlayerPageLoaded == true ? Loc.T("AdminUi_Diag_Loaded") : Loc.T("AdminUi_Diag_Failed")));
                DiagnosticLine($"document.scripts: {host.LastTotalDocumentScripts}");
                DiagnosticLine(Loc.F("AdminUi_Diag_PerformanceResources", host.LastTotalPerformanceResources));
                DiagnosticLine(Loc.F("AdminUi_Diag_CombinedUrls", host.LastTotalCombinedUrls));
                DiagnosticLine(Loc.F("AdminUi_Diag_AcceptedScripts", host.LastScriptsDiscovered));
                DiagnosticLine(Loc.F("AdminUi_Diag_ScannedScripts", host.LastScriptsScanned));

                var columns = new[]
                {
                    (Header: Loc.T("AdminUi_Diag_ColCapability"), Width: new GridLength(1, GridUnitType.Star)),
                    (Header: Loc.T("AdminUi_Diag_ColState"), Width: new GridLength(110)),
                    (Header: Loc.T("AdminUi_Diag_ColReason"), Width: new GridLength(2, GridUnitType.Star)),
                };
                TableHeader(columns);
                // Lists every known action name. A capability missing from the host's map shows
                // the enum's default state, and a missing reason shows the "none" text.
                foreach (var capability in AdminCapabilityNames.ActionNames.Keys)
                {
                    var state = host.Capabilities.GetValueOrDefault(capability);
                    var reason = host.CapabilityReasons.GetValueOrDefault(capability) ?? Loc.T("AdminUi_Diag_None");
                    TableRow(columns, new UIElement[]
                    {
                        Cell($"{capability}", false, true, false),
                        Cell(Loc.F("AdminUi_Diag_CellState", CapabilityStateLabel(state)), false, true, true),
                        Cell(Loc.F("AdminUi_Diag_CellReason", reason), false, true, true),
                    });
                }
            }
            else
            {
                // Explains why no probe ran: no players loaded, or the session is not
                // authenticated or not matched to this server.
                Help(_data.Count == 0 ? Loc.T("AdminUi_Diag_NotCheckedNoPlayers") : Loc.T("AdminUi_Diag_NotCheckedNotReady"));
            }

            EndCard();
        }

        /// <summary>
        /// Any state other than Discovered, Verified or Broken, including the enum default, is
        /// labelled as unavailable.
        /// </summary>
        private static string CapabilityStateLabel(AdminCapabilityState state)
        {
            return state switch
            {
                AdminCapabilityState.Discovered => Loc.T("AdminUi_Diag_CapDiscovered"),
                AdminCapabilityState.Verified => Loc.T("AdminUi_Diag_CapVerified"),
                AdminCapabilityState.Broken => Loc.T("AdminUi_Diag_CapBroken"),
                _ => Loc.T("AdminUi_Diag_CapUnavailable"),
            };
        }

        /// <summary>
        /// Appends a small monospace, wrapping line to CurrentTarget, so it belongs between
        /// BeginCard and EndCard.
        /// </summary>
        private void DiagnosticLine(string text)
        {
            CurrentTarget.Children.Add(new TextBlock
            {
                Text = text,
                FontFamily = (FontFamily)FindResource("AdminMonoFont"),
                FontSize = 11.5,
                Foreground = ResBrush("AdminBodyTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 3),
            });
        }

        #endregion

        #region Command palette

        // The command palette (Ctrl+K): a search field in the header that opens an overlay
        // whose results are navigated and run from the keyboard.

        internal bool PaletteOpen => _paletteLayer.Visibility == Visibility.Visible;

        /// <summary>
        /// The palette is usable only while access is not revoked, the window is not closing, and
        /// at least one tab is allowed (FirstAllowedTab does not return "None").
        /// </summary>
        private bool CanUsePalette => !_accessRevoked && !_closed.IsCancellationRequested && FirstAllowedTab() != "None";

        /// <summary>
        /// The handler is attached to the window's PreviewKeyDown, so palette keys are seen before
        /// the focused control handles them. While Alt is held, WPF reports Key.System, and the
        /// real key is in SystemKey.
        /// </summary>
        private void InitCommandPalette()
        {
            PreviewKeyDown += (_, e) =>
            {
                var key = e.Key == Key.System ? e.SystemKey : e.Key;
                if (HandlePaletteKey(key, Keyboard.Modifiers, e.OriginalSource as DependencyObject, e.IsRepeat))
                {
                    e.Handled = true;
                }
            };
            // The hint is shown only while the query is empty. Results are re-rendered on every
            // edit, but only while the palette is open.
            _paletteQuery.TextChanged += (_, _) =>
            {
                _paletteQueryHint.Visibility = string.IsNullOrEmpty(_paletteQuery.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                if (PaletteOpen)
                {
                    RenderPaletteResults();
                }
            };

            // Track header width changes to switch between the search field and the icon.
            _headerBar.SizeChanged += (_, _) => UpdatePaletteFieldMode();
            // Changes in the title or the refresh button also change how much width is left in the
            // header, so they trigger the same check.
            _headerTitle.SizeChanged += (_, _) => UpdatePaletteFieldMode();
            _refresh.SizeChanged += (_, _) => UpdatePaletteFieldMode();
        }

        /// <summary>Applies the localized palette texts.</summary>
        private void ApplyPaletteTexts()
        {
            // The placeholder text also serves as the tooltip and as the automation name for both
            // the field and the icon, so they always read the same.
            var key = Loc.T("AdminUi_Palette_Key");
            _paletteFieldText.Text = Loc.T("AdminUi_Palette_Placeholder");
            _paletteFieldKey.Text = key;
            _paletteField.ToolTip = Loc.T("AdminUi_Palette_Placeholder") + " · " + key;
            _paletteIcon.ToolTip = _paletteField.ToolTip;
            AutomationProperties.SetName(_paletteField, Loc.T("AdminUi_Palette_Placeholder"));
            AutomationProperties.SetName(_paletteIcon, Loc.T("AdminUi_Palette_Placeholder"));
            _paletteQueryHint.Text = Loc.T("AdminUi_Palette_Placeholder");
            _paletteFooter.Text = Loc.T("AdminUi_Palette_Footer");
            // An open palette is re-rendered so that a language change reaches the visible results
            // at once.
            if (PaletteOpen)
            {
                RenderPaletteResults();
            }
        }

        /// <summary>Close hint plus the palette footer hint.</summary>
        internal static string FooterHintText(string key) => $"{CloseHintText(key)} · {Loc.T("AdminUi_Palette_FooterHint")}";

        /// <summary>"F8: Close" — the admin hotkey that closes the panel, in the palette hint's form.</summary>
        internal static string CloseHintText(string key) => $"{key}: {AdminText.Close}";

        /// <summary>
        /// Decides whether the header shows the icon instead of the full search field. Available
        /// width is header minus other content minus PaletteFieldWidth minus a 12 margin; the field
        /// is compact when that is less than the chips' width, but never less than
        /// PaletteChipsMinWidth. For example, with header 900 and other 300, compact is chosen when
        /// 588 minus PaletteFieldWidth falls below the chips' need.
        /// </summary>
        internal static bool PaletteFieldCompact(double headerWidth, double otherWidth, double chipsWidth = 0)
        {
            // NaN, infinite and non-positive widths all mean the header has not been laid out yet.
            if (!double.IsFinite(headerWidth) || headerWidth <= 0)
            {
                // Not laid out yet — compact.
                return true;
            }

            const double margins = 12;
            var available = headerWidth - otherWidth - PaletteFieldWidth - margins;
            // A non-finite chips width counts as 0, and the minimum width still applies.
            var chipsNeed = Math.Max(double.IsFinite(chipsWidth) ? chipsWidth : 0, PaletteChipsMinWidth);
            return available < chipsNeed;
        }

        private void UpdatePaletteFieldMode()
        {
            // Nothing is decided until the header has a real width.
            if (_headerBar.ActualWidth <= 0)
            {
                return;
            }

            // Flanking content width = columns 0 + 3 + 4 + 5.
            var columns = _headerBar.ColumnDefinitions;
            // S5 is added as spacing on top of the flanking columns' actual widths.
            var otherWidth = columns[0].ActualWidth + columns[3].ActualWidth + columns[4].ActualWidth + columns[5].ActualWidth + S5;
            var inputs = (_headerBar.ActualWidth, otherWidth, NaturalChipsWidth());
            // Toggling field and icon visibility triggers SizeChanged again. Returning on
            // identical inputs keeps that from recomputing in a loop.
            if (_paletteFieldInputs == inputs)
            {
                return; // No real input change → no SizeChanged loop-back.
            }

            _paletteFieldInputs = inputs;
            // The field and the icon always get opposite visibilities.
            var compact = PaletteFieldCompact(inputs.ActualWidth, inputs.otherWidth, inputs.Item3);
            _paletteField.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _paletteIcon.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Measures each chip from its text's natural width rather than its current layout size,
        /// then adds 14 plus padding, border and margin on both sides. A chip that is not visible
        /// counts as 0.
        /// </summary>
        private double NaturalChipsWidth()
        {
            double Chip(Border chip, TextBlock text) => chip.Visibility != Visibility.Visible ? 0 :
                NaturalTextWidth(text) + 14 + chip.Padding.Left + chip.Padding.Right + chip.BorderThickness.Left + chip.BorderThickness.Right + chip.Margin.Left + chip.Margin.Right;

            return Chip(_onlineChip, _onlineChipText) + Chip(_sessionChip, _sessionText);
        }

        /// <summary>
        /// Measures the text with the TextBlock's own font settings, the localization culture and
        /// this window's DPI, including trailing whitespace. The brush has no effect on the width.
        /// Empty text measures 0.
        /// </summary>
        internal double NaturalTextWidth(TextBlock text)
        {
            if (string.IsNullOrEmpty(text.Text))
            {
                return 0;
            }

            return new FormattedText(text.Text, Loc.Culture, FlowDirection.LeftToRight,
                new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch), text.FontSize,
                Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
        }

        /// <summary>Palette key logic (also unit-testable without a UI): Esc/Up/Down/PageUp/PageDown/Enter/Tab/Ctrl+K.
        /// Returns true if the key was consumed.</summary>
        internal bool HandlePaletteKey(Key key, ModifierKeys modifiers, DependencyObject? source, bool isRepeat = false)
        {
            // Opening requires exactly Control with K; Ctrl+Shift+K and other combinations do not
            // count.
            var openIntent = key == Key.K && modifiers == ModifierKeys.Control;
            if (!PaletteOpen)
            {
                // While the palette is closed, only a fresh Ctrl+K is handled. Held-key repeats
                // and all other keys pass through untouched.
                if (!openIntent || isRepeat)
                {
                    return false;
                }

                // Checks both the event's source ancestry and keyboard focus inside the browser,
                // so either one leaves Ctrl+K to the page.
                if (IsInsideWebAdmin(source) || _webAdminBrowser.IsKeyboardFocusWithin)
                {
                    // The guest page gets its own Ctrl+K — never steal focus from it.
                    return false;
                }

                return OpenPalette();
            }

            // While the palette is open, navigation keys are consumed. Other keys, including K
            // without Ctrl, return false so they reach the query box as typing.
            switch (key)
            {
                case Key.Escape:
                    ClosePalette(true);
                    return true;
                case Key.Down:
                    MovePaletteHighlight(1);
                    return true;
                case Key.Up:
                    MovePaletteHighlight(-1);
                    return true;
                case Key.PageDown:
                    MovePaletteHighlight(5);
                    return true;
                case Key.PageUp:
                    MovePaletteHighlight(-5);
                    return true;
                case Key.Enter:
                    // A highlight of -1 or one past the rows means nothing is selected. Enter is
                    // then still consumed but runs nothing.
                    if (_paletteHighlight >= 0 && _paletteHighlight < _paletteRows.Count)
                    {
                        RunPaletteEntry(_paletteRows[_paletteHighlight].Entry);
                    }
                    return true;
                case Key.Tab:
                    FocusPaletteQuery();
                    return true;
                case Key.K when openIntent:
                    FocusPaletteQuery();
                    _paletteQuery.SelectAll();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks up from the node, preferring the visual parent and falling back to the logical
        /// parent when there is none. Non-visual nodes are walked through the logical tree only.
        /// Returns true on reaching the web-admin browser.
        /// </summary>
        private bool IsInsideWebAdmin(DependencyObject? node)
        {
            for (var current = node; current != null; current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, _webAdminBrowser))
                {
                    return true;
                }
            }

            return false;
        }

        private void PaletteFieldClicked(object sender, RoutedEventArgs e) => OpenPalette();

        private void PaletteBackdropClicked(object sender, MouseButtonEventArgs e)
        {
            // Mouse events from the card's children bubble up with a different OriginalSource.
            // Only a direct hit on the backdrop closes the palette.
            if (!ReferenceEquals(e.OriginalSource, _paletteBackdrop))
            {
                return; // Clicks inside the card don't close it.
            }

            ClosePalette(true);
            e.Handled = true;
        }

        /// <summary>Opens the palette and focuses the query field. Returns whether it opened.</summary>
        internal bool OpenPalette()
        {
            if (!CanUsePalette)
            {
                return false;
            }

            // When the palette is already open, a repeated open just refocuses the query and
            // selects its text.
            if (PaletteOpen)
            {
                FocusPaletteQuery();
                _paletteQuery.SelectAll(); // Repeated shortcut: a clean slate instead of a stale query.
                return true;
            }

            // The focused element is saved so ClosePalette can return focus to it.
            _paletteReturnFocus = Keyboard.FocusedElement;
            // The browser is hidden while the palette is open, since the WPF WebView2 control is
            // drawn in its own window above WPF content and would cover the overlay. Hidden keeps
            // its layout space. The flag records that the palette did this, so ClosePalette
            // restores only what the palette itself hid.
            if (_tab == "WebAdmin" && _webAdminBrowser.Visibility == Visibility.Visible)
            {
                _webAdminBrowser.Visibility = Visibility.Hidden;
                _paletteHidWebAdmin = true;
            }

            _paletteLayer.Visibility = Visibility.Visible;
            // Each opening starts with an empty query and a visible hint.
            _paletteQuery.Text = "";
            _paletteQueryHint.Visibility = Visibility.Visible;
            RenderPaletteResults();
            FocusPaletteQuery();
            return true;
        }

        /// <summary>Closes the palette; if asked, focus returns to where it was, provided that
        /// element is still visible, focusable and inside this window but outside the palette.</summary>
        internal void ClosePalette(bool restoreFocus)
        {
            // Closing an already closed palette does nothing, so repeated calls are harmless.
            if (!PaletteOpen)
            {
                return;
            }

            _paletteLayer.Visibility = Visibility.Collapsed;
            // Rows and highlight are reset, so a later Enter cannot run an entry from a previous
            // opening.
            _paletteResults.Children.Clear();
            _paletteRows.Clear();
            _paletteHighlight = -1;
            if (_paletteHidWebAdmin)
            {
                _webAdminBrowser.Visibility = Visibility.Visible;
                _paletteHidWebAdmin = false;
            }

            // The saved element is cleared before any check, so it never outlives this close.
            var returnTo = _paletteReturnFocus;
            _paletteReturnFocus = null;
            if (restoreFocus
                && returnTo is UIElement restoreElement
                && restoreElement.IsVisible
                && restoreElement.Focusable
                && IsAncestorOf(restoreElement)
                && !_paletteLayer.IsAncestorOf(restoreElement))
            {
                FocusInThisWindow(restoreElement);
            }
        }

        private void FocusPaletteQuery() => FocusInThisWindow(_paletteQuery);

        private void FocusInThisWindow(IInputElement element)
        {
            // Sets the window's logical focus and keyboard focus together, so the element is
            // focused both now and when the window is activated again.
            FocusManager.SetFocusedElement(this, element);
            Keyboard.Focus(element);
        }

        #endregion
    }
}
