/*
 * These nested classes carry the state that the admin panel's event handlers and async
 * continuations need. Each one keeps a reference to the window and the values captured when a
 * handler was wired, then forwards the event to window members. The map input handlers turn mouse
 * events into pan and zoom on `_adminMapView` and redraw only when the view reports a change.
 * `CachedCardLoader` and `CardResult` show a cached card first, refresh capabilities, re-read the
 * state only when the cache is stale, and drop any result once the request ticket is no longer
 * current. `MessageComposer` rebuilds its recipient chips and search results from shared window
 * lists after every change.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;
using WpfControls = System.Windows.Controls;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBox = System.Windows.Controls.TextBox;
using System.Windows;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    /// <summary>
    /// One scope is shared by many `KeyOptionHandler` instances, so all options route their key
    /// through the same `select` callback.
    /// </summary>
    private sealed class KeySelectScope
    {
        public Action<string> select;

        public KeySelectScope()
        {
        }
    }

    private sealed class KeyOptionHandler
    {
        public string key;

        public KeySelectScope scope;

        public KeyOptionHandler()
        {
        }

        /// <summary>
        /// `scope.select` must be assigned before the first click, or this throws
        /// `NullReferenceException`.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            scope.select(key);
        }
    }

    private sealed class BasemapLoad
    {
        public Alvefen.Overlay.Map.AldaDexMapAssets.Result assets;

        public AdminPanelWindow window;

        public BasemapLoad()
        {
        }

        /// <summary>
        /// `EndInit` with `OnLoad` caching decodes the whole image immediately rather than on first
        /// render. `Freeze` then makes the bitmap immutable, so it can be shared. An
        /// `assets.BasePath` that is not an absolute URI makes the `Uri` constructor throw.
        /// </summary>
        internal void Apply()
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.UriSource = new Uri(assets.BasePath, UriKind.Absolute);
            img.EndInit();
            img.Freeze();
            // The bitmap is stored on the window even when the image control does not exist yet;
            // the control's `Source` is set only when the control is present.
            window._adminBasemap = img;
            if (window._adminBasemapImage != null)
            {
                window._adminBasemapImage.Source = img;
            }
        }
    }

    private sealed class MapFrameInput
    {
        public WpfControls.Grid frame;

        public AdminPanelWindow window;

        public MapFrameInput()
        {
        }

        /// <summary>
        /// Coordinates are relative to the frame, so zoom can centre on the pointer. The wheel is
        /// marked handled even when the view did not change, which keeps the scroll from bubbling
        /// to ancestor elements.
        /// </summary>
        internal void OnWheel(object sender, MouseWheelEventArgs e)
        {
            var p = e.GetPosition(frame);
            if (window._adminMapView.Wheel(p.X, p.Y, e.Delta))
            {
                window.ApplyAdminMapView();
            }

            e.Handled = true;
        }

        internal void OnMouseDown(object sender, WpfMouseButtonEventArgs e)
        {
            var p = e.GetPosition(frame);
            // Records the press point as the origin for a later `DragTo`; focusing the frame lets
            // it receive keyboard input afterwards.
            window._adminMapView.BeginPress(p.X, p.Y);
            frame.Focus();
        }

        internal void OnMouseMove(object sender, WpfMouseEventArgs e)
        {
            // Moves with the left button up are ignored, so hovering never pans.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var p = e.GetPosition(frame);
            // A false result from `DragTo` means the view did not change, so the mouse is not
            // captured and nothing is redrawn.
            if (!window._adminMapView.DragTo(p.X, p.Y))
            {
                return;
            }

            // The mouse is captured on the first move that changes the view, so later moves
            // outside the frame still arrive until release.
            if (!frame.IsMouseCaptured)
            {
                frame.CaptureMouse();
            }

            window.ApplyAdminMapView();
        }

        internal void OnMouseUp(object sender, WpfMouseButtonEventArgs e)
        {
            // A true result from `EndPress` marks the release handled, which stops it bubbling to
            // ancestor handlers. Capture is released in every case.
            if (window._adminMapView.EndPress())
            {
                e.Handled = true;
            }

            if (frame.IsMouseCaptured)
            {
                frame.ReleaseMouseCapture();
            }
        }

        internal void OnMouseLeave(object sender, WpfMouseEventArgs e)
        {
            // Leaving the frame ends the press without redrawing; the result of `EndPress` is
            // ignored.
            window._adminMapView.EndPress();
        }

        internal void ResetView()
        {
            // Resets the view with 1.0 and redraws right away.
            window._adminMapView.Reset(1.0);
            window.ApplyAdminMapView();
        }
    }

    private sealed class PlayerPositionFilter
    {
        public string me;

        public PlayerPositionFilter()
        {
        }

        /// <summary>
        /// Matches only the entry whose `SteamId` equals `me` (ordinal string equality) and that
        /// also has a non-null position.
        /// </summary>
        internal bool IsMeWithPosition(OverlayAdminMapPlayerDto p) => p.SteamId == me && p.Position != null;
    }

    private sealed class MapPlayerClick
    {
        public AdminPanelWindow window;

        public OverlayAdminMapPlayerDto player;

        public MapPlayerClick()
        {
        }

        internal void OnClick(object sender, WpfMouseButtonEventArgs e)
        {
            // Marking the press handled stops it bubbling to ancestor elements, such as a frame
            // whose `OnMouseDown` would begin a pan.
            window.SelectPlayerFromMap(player.SteamId);
            e.Handled = true;
        }
    }

    private sealed class MessageSendScope
    {
        public AdminPanelWindow window;

        public MessagesPageState state;

        public MessageSendScope()
        {
        }

        /// <summary>
        /// Returns the window's task without awaiting it, so the caller observes any failure.
        /// </summary>
        internal Task SendAsync() => window.SendPlayerMessageAsync(state);
    }

    private sealed class MessageComposer
    {
        public WrapPanel chips;

        public WrapPanel results;

        public TextBlock counter;

        public WpfTextBox body;

        public WpfTextBox search;

        public MessageSendScope scope;

        public MessageComposer()
        {
        }

        /// <summary>
        /// Both panels are rebuilt from scratch on every call. Chip clicks mutate the recipient
        /// list and then call `Render` again, so the checkbox's own checked state never persists.
        /// </summary>
        internal void Render()
        {
            chips.Children.Clear();
            // Iterates over a copy of the recipient list. Clicking a chip removes every recipient
            // with that `SteamId` and re-renders.
            foreach (var r in scope.window._messageRecipients.ToList())
            {
                var chip = new WpfControls.CheckBox
                {
                    Content = r.Name + "  ×", Style = scope.window.Res("AdminChipStyle"),
                    IsChecked = true, Margin = new Thickness(0, 0, 4, 4)
                };
                chip.Click += (_, _) => { scope.window._messageRecipients.RemoveAll(x => x.SteamId == r.SteamId); Render(); };
                chips.Children.Add(chip);
            }

            results.Children.Clear();
            var q = scope.window._messageSearch.Trim();
            // An empty query lists online players. Otherwise a player matches if the trimmed query
            // occurs in the name (current culture, case-insensitive) or in the `SteamId`
            // (ordinal). For example, "  ab " becomes "ab". At most 40 players are shown.
            var matched = (q.Length == 0
                    ? scope.state.Players.Where(p => p.Online)
                    : scope.state.Players.Where(p => p.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                                                     p.SteamId.Contains(q, StringComparison.Ordinal)))
                .Take(40).ToList();
            if (matched.Count == 0)
            {
                // The empty-result text depends on whether the query was blank: blank shows the
                // nobody-online text, otherwise the no-match text.
                results.Children.Add(new TextBlock
                {
                    Text = q.Length == 0 ? MessageTexts.NobodyOnline : MessageTexts.NoMatch,
                    Style = scope.window.Res("AdminHelpStyle")
                });
            }

            foreach (var p in matched)
            {
                var selected = scope.window._messageRecipients.Any(r => r.SteamId == p.SteamId);
                // The overlay-active suffix is looked up in `_data` by `SteamId`. When no entry
                // matches, `IsActive` receives null.
                var presence = AdminOverlayPresenceText.IsActive(
                    scope.window._data.FirstOrDefault(d => d.SteamId == p.SteamId)?.Overlay)
                    ? "  ·  " + MessageTexts.OverlayActive : "";
                var chip = new WpfControls.CheckBox
                {
                    Content = $"{p.Name}  ·  {(p.Online ? MessageTexts.Online : MessageTexts.Offline)}{presence}",
                    Style = scope.window.Res("AdminChipStyle"), IsChecked = selected, Margin = new Thickness(0, 0, 4, 4)
                };
                chip.Click += (_, _) =>
                {
                    // Toggles membership. `RemoveAll` returns 0 only when the player was not a
                    // recipient, and only then is the player added, so repeated clicks alternate.
                    if (scope.window._messageRecipients.RemoveAll(r => r.SteamId == p.SteamId) == 0)
                    {
                        scope.window._messageRecipients.Add(p);
                    }

                    Render();
                };
                results.Children.Add(chip);
            }

            UpdateCounter();
        }

        internal void UpdateCounter()
        {
            // Passes the body length, the fixed limit 1000 and the recipient count to the format
            // text. For example, a 12-character body with 3 recipients passes (12, 1000, 3).
            counter.Text = string.Format(MessageTexts.Counter, body.Text.Length, 1000, scope.window._messageRecipients.Count);
        }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            // The search text is stored on the window, then the results are re-filtered.
            scope.window._messageSearch = search.Text;
            Render();
        }

        internal void OnBodyChanged(object sender, TextChangedEventArgs e)
        {
            // Only the counter refreshes here; the recipient and result panels stay as they are.
            scope.window._messageDraft = body.Text;
            UpdateCounter();
        }
    }

    private sealed class TeleportScope
    {
        public AdminPanelWindow window;

        public string name;

        public TeleportScope()
        {
        }
    }

    private sealed class TeleportClick
    {
        public string steamId;

        public bool online;

        public AdminTeleportMode selectedMode;

        public TeleportScope scope;

        public TeleportClick()
        {
        }

        /// <summary>
        /// `steamId`, `online` and `selectedMode` are fixed when the handler is created, so later
        /// UI changes do not affect this click.
        /// </summary>
        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await scope.window.RunTeleportAsync(steamId, scope.name, online, selectedMode);
        }
    }

    private sealed class PolicyToggle
    {
        public string parent;

        public WpfControls.CheckBox toggle;

        public AdminPanelWindow window;

        public AdminPolicyItem item;

        public PolicyToggle()
        {
        }

        internal bool IsParent(AdminPolicyItem i) => i.Key == parent;

        /// <summary>
        /// Adds or removes the item key in `_policyDraft` to match the checkbox, then re-renders
        /// the whole policy list from the draft.
        /// </summary>
        internal void OnClick(object sender, RoutedEventArgs e)
        {
            if (toggle.IsChecked == true)
            {
                window._policyDraft.Add(item.Key);
            }
            else
            {
                window._policyDraft.Remove(item.Key);
            }

            window.RenderPolicyItems();
        }
    }

    private sealed class ServerPageScope
    {
        public AdminPanelWindow window;

        public LatestRequestGate.RequestTicket ticket;

        public IAldaDexAdminSessionHost host;

        public ServerPageScope()
        {
        }

        /// <summary>
        /// `IsSelectedGroup` and `IsSelectedGroupEntry` apply the same test: the group name equals
        /// `_serverGroup`.
        /// </summary>
        internal bool IsSelectedGroup((string group, string root, (string Species, string Path)[] Options) g) => g.group == window._serverGroup;

        internal bool IsSpeciesVisible((string Species, string Path) sb) => window.GroupVisible(window._serverGroup, sb.Species);

        internal bool IsSelectedGroupEntry((string group, string root, (string Species, string Path)[] Options) g) => g.group == window._serverGroup;

        internal void RenderMixpackRules(MixpackRulesPageState s, string e)
        {
            // Species come from the cached mixpacking state; when nothing is cached, an empty
            // array is passed.
            window.AppendMixpackRulesCard(s, e, host.GetCachedPageState<MixpackPageState>("mixpacking").Item1?.Species ?? Array.Empty<string>());
        }

        internal void RenderLogsConfig(LogsConfigPageState s, string e)
        {
            window.AppendChatLogCard(s, e);
            window.AppendLogsFeedsCard(s, e);
        }

        /// <summary>
        /// The cards are appended in order. The performance card is added only after the admin
        /// diagnostics await completes.
        /// </summary>
        internal async Task RenderDiagnosticsAsync()
        {
            window.AppendAccessDiagnostics();
            window.AppendCatalogDiagnostics();
            await window.AppendAdminDiagnosticsAsync();
            window.AppendPerformanceCard();
        }
    }

    private sealed class EnvironmentPageScope
    {
        public WpfStackPanel environmentState;

        public LogsQuery query;

        public ServerPageScope page;

        public EnvironmentPageScope()
        {
        }

        internal void RefreshEnvironmentState()
        {
            // Clears and refills the environment panel with the window's current-state renderer.
            page.window.Fill(environmentState, new Action(page.window.RenderEnvironmentCurrentState));
        }

        internal void RenderWeather(WeatherPageState s, string e)
        {
            page.window.RenderWeatherCard(s, e);
            if (page.ticket.IsCurrent)
            {
                // Only while the ticket is current, the environment refresh is queued on the
                // dispatcher, so it runs after the card render finishes.
                page.window.Dispatcher.BeginInvoke(new Action(RefreshEnvironmentState));
            }
        }

        internal void RenderDayCycle(DayCyclePageState s, string e)
        {
            page.window.RenderDayCycleCard(s, e);
            if (page.ticket.IsCurrent)
            {
                page.window.Dispatcher.BeginInvoke(new Action(RefreshEnvironmentState));
            }
        }

        /// <summary>
        /// Uses the `query` captured when the page was built, not one read at call time.
        /// </summary>
        internal Task<(LogsPage State, string Error)> ReadLogsAsync(CancellationToken ct) => page.host.ReadLogsPageAsync(query, ct);
    }

    private sealed class CachedCardLoader<T> where T : class
    {
        public Action<T, string> render;

        public T cached;

        public AdminPanelWindow window;

        public DateTimeOffset? at;

        public bool stale;

        public string[] capabilityPages;

        public IAldaDexAdminSessionHost host;

        public LatestRequestGate.RequestTicket ticket;

        public WpfStackPanel slot;

        public Func<CancellationToken, Task<(T State, string Error)>> read;

        public string title;

        public CachedCardLoader()
        {
        }

        /// <summary>
        /// Renders the cached state with no error and passes the stale flag to the age hint.
        /// </summary>
        internal void RenderCached()
        {
            render(cached, null);
            window.AgeHint(at, stale);
        }

        internal async Task RefreshAsync()
        {
            try
            {
                var result = new CardResult<T>
                {
                    loader = this
                };
                // The capability snapshot is taken before the per-page refreshes, so a change made
                // by them can be detected afterwards.
                var snapshot = window.CapabilitySnapshot();
                foreach (var page in capabilityPages)
                {
                    // `WaitAsync` stops waiting when the ticket token cancels, but the refresh
                    // itself runs with the default token. Pages are refreshed one after another.
                    await host.RefreshServerCapabilitiesAsync(page, default).WaitAsync(ticket.Token);
                }

                if (!ticket.IsCurrent)
                {
                    return;
                }

                // When the cache is fresh, no read is made; the card is redrawn only if the
                // capability snapshot differs from the one taken before.
                if (!stale)
                {
                    if (window.CapabilitySnapshot() != snapshot)
                    {
                        window.Fill(slot, RenderCachedFresh);
                    }

                    return;
                }

                // As with the capability refresh, only the wait is bound to the ticket, not the
                // read itself.
                var (state, error) = await read(CancellationToken.None).WaitAsync(ticket.Token);
                result.state = state;
                result.error = error;
                if (!ticket.IsCurrent)
                {
                    return;
                }

                // A failed read (null state) with a cached value keeps showing the cached card
                // plus the error. Otherwise the result is rendered, even when both the state and
                // the cache are null.
                if (result.state == null && cached != null)
                {
                    window.Fill(slot, result.RenderCachedWithError);
                }
                else
                {
                    window.Fill(slot, result.RenderResult);
                }

                window.UpdateSessionIndicator();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                if (ticket.IsCurrent)
                {
                    window.Fill(slot, RenderFailure);
                }
            }
        }

        internal void RenderCachedFresh()
        {
            render(cached, null);
            window.AgeHint(at, false);
        }

        /// <summary>
        /// Builds a card with the title and the `unexpected_response` notice.
        /// </summary>
        internal void RenderFailure()
        {
            window.BeginCard();
            window.SectionHeader(title);
            window.StateNotice("unexpected_response");
            window.EndCard();
        }
    }

    private sealed class CardResult<T> where T : class
    {
        public string error;

        public T state;

        public CachedCardLoader<T> loader;

        public CardResult()
        {
        }

        internal void RenderCachedWithError()
        {
            loader.render(loader.cached, null);
            // The age stays that of the cached value, with refreshing false and the read error
            // attached.
            loader.window.AgeHint(loader.at, refreshing: false, error);
        }

        internal void RenderResult()
        {
            // The age is reset to now only when a state arrived; an error-only result renders
            // without an age hint.
            loader.render(state, error);
            if (state != null)
            {
                loader.window.AgeHint(DateTimeOffset.UtcNow, false);
            }
        }
    }

    private sealed partial class CapabilitySweep
    {
        /// <summary>
        /// Carries the same window, capability pages, ticket and slot as `CachedCardLoader`, with a
        /// parameterless render callback.
        /// </summary>
        public AdminPanelWindow window;

        public string[] capabilityPages;

        public LatestRequestGate.RequestTicket ticket;

        public WpfStackPanel slot;

        public Action render;

        public CapabilitySweep()
        {
        }
    }
}
