/*
 * Runs a dashboard card's actions, countdown and hotkeys around the _wydalanie state object.
 * Buttons and hotkeys both end in OnWydalanieAction, which claims the state with TryBegin, sends
 * the action to the API, passes the result to Complete and re-renders the dashboard before and
 * after the call. A one-second DispatcherTimer rewrites only the countdown line while the model
 * reports seconds left, and ResetWydalanie clears the state, the timer and that line together.
 * StartWydalanieHotkeys creates the arming object, which toggles hotkey registration through a
 * callback and raises WydalanieHotkeysAvailabilityChanged on its Changed event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Alvefen.Contracts;
using Alvefen.Overlay.Modules.Wydalanie;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// ClickMode.Press fires the action on mouse-down rather than on release, and FindResource
    /// throws if the chosen style key cannot be found in scope.
    /// </summary>
    private Button WydalanieButton(string labelKey, string action, string automationId, bool enabled, bool primary)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = Loc.T(labelKey), TextTrimming = TextTrimming.CharacterEllipsis },
            Style = (Style)FindResource(primary ? "NxPrimaryButtonStyle" : "NxSecondaryButtonStyle"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            ClickMode = ClickMode.Press,
            IsEnabled = enabled,
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(button, automationId);
        button.Click += (_, _) => OnWydalanieAction(action);
        return button;
    }

    /// <summary>
    /// Drops the request silently when there is no API client or when TryBegin refuses it.
    /// </summary>
    private async void OnWydalanieAction(string action, bool fromHotkey = false)
    {
        var client = App.AlvefenApi;
        if (client is null || !_wydalanie.TryBegin())
        {
            return;
        }

        RenderWydalanieNow();
        ApiResult<WydalanieActionResultDto> result;
        try
        {
            // CancellationToken.None means that closing the window does not cancel the request.
            result = await client.SendWydalanieActionAsync(action, CancellationToken.None);
        }
        catch (Exception)
        {
            // Any exception is turned into an overlay_failed failure, so Complete is still called
            // after TryBegin succeeded.
            result = ApiResult<WydalanieActionResultDto>.Failure(
                new ApiError("overlay_failed", null, null, null));
        }

        var serverCode = _wydalanie.Complete(result);
        // Logs the value's code, falling back to the error's code, then to "-".
        OverlayRuntimeLog.Live(
            "WYDALANIE",
            $"action={action} result={result.Value?.Code ?? result.Error?.Code ?? "-"}{(fromHotkey ? " via=hotkey" : "")}");
        RenderWydalanieNow();
        // Sync runs after Complete has updated the state; _wydalanieArming is null until
        // StartWydalanieHotkeys has run.
        _wydalanieArming?.Sync();

        if (fromHotkey)
        {
            ShowWydalanieToast(serverCode);
        }
    }

    /// <summary>
    /// Re-renders only while the dashboard tab is shown and main content is visible; otherwise the
    /// change appears at the next render.
    /// </summary>
    private void RenderWydalanieNow()
    {
        if (_tab == "dashboard" && MainContentVisible)
        {
            RenderCurrentTab();
        }
    }

    /// <summary>
    /// Stops the timer on a null, zero or negative countdown. Otherwise it creates the timer on
    /// first use at background priority, hooks the stop to Closed at that moment, and starts the
    /// timer only when it is not already running.
    /// </summary>
    private void UpdateWydalanieTimer(WydalanieCardModel model)
    {
        if (model.CountdownSeconds is null or <= 0)
        {
            _wydalanieTimer?.Stop();
            return;
        }

        if (_wydalanieTimer is null)
        {
            _wydalanieTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _wydalanieTimer.Tick += (_, _) => OnWydalanieTick();
            Closed += (_, _) => _wydalanieTimer?.Stop();
        }

        if (!_wydalanieTimer.IsEnabled)
        {
            _wydalanieTimer.Start();
        }
    }

    private void OnWydalanieTick()
    {
        // Rebuilds the model on every tick from the player's current data and its receive time,
        // rather than counting down a stored value.
        var model = _wydalanie.Build(_currentPlayer.Wydalanie, _currentPlayer.WydalanieReceivedAt);
        var line = _wydalanieCountdownLine;
        // Changes only the countdown text, not the whole tab, and skips a null or unloaded line,
        // such as one dropped by a re-render.
        if (line is not null && line.IsLoaded && model?.CountdownText is { } label)
        {
            line.Text = label;
        }

        if (model?.CountdownSeconds is null or <= 0)
        {
            _wydalanieTimer?.Stop();
        }
    }

    /// <summary>
    /// Clearing the line reference keeps later ticks from writing to an element that is no longer
    /// shown.
    /// </summary>
    private void ResetWydalanie()
    {
        _wydalanie.Reset();
        _wydalanieTimer?.Stop();
        _wydalanieCountdownLine = null;
    }

    /// <summary>
    /// False until StartWydalanieHotkeys creates the arming object, which it skips in the
    /// standalone skin editor.
    /// </summary>
    internal bool WydalanieHotkeysAvailable => _wydalanieArming?.Available ?? false;

    internal event EventHandler? WydalanieHotkeysAvailabilityChanged;

    private void StartWydalanieHotkeys()
    {
        if (_standaloneSkinEditor)
        {
            return;
        }

        // The callback passes each arming change to the hotkey service's enable switch; when
        // _hotkeys is null nothing is passed on.
        _wydalanieArming = new WydalanieHotkeyArming(_currentPlayer, _wydalanie,
            enabled => _hotkeys?.SetWydalanieEnabled(enabled));
        _wydalanieArming.Changed += (_, _) =>
        {
            OverlayRuntimeLog.Live("WYDALANIE", "hotkeys " + (_wydalanieArming.Armed ? "armed" : "off"));
            WydalanieHotkeysAvailabilityChanged?.Invoke(this, EventArgs.Empty);
        };
        Closed += (_, _) => _wydalanieArming?.Dispose();
    }

    /// <summary>
    /// Ids 30 and 31 map to the two action strings; any other id yields null.
    /// </summary>
    internal static string? WydalanieHotkeyAction(int id) => id switch
    {
        30 => "poop",
        31 => "stop",
        _ => null,
    };

    /// <summary>
    /// Feedback shows a toast only when a code is present. Send reuses the button path with
    /// fromHotkey set, which adds a toast once the response arrives. Any other step is only logged.
    /// </summary>
    private void OnWydalanieHotkey(string action)
    {
        var decision = _wydalanie.DecideHotkey(action, _currentPlayer.Wydalanie, _currentPlayer.WydalanieReceivedAt);
        OverlayRuntimeLog.Live("WYDALANIE",
            $"hotkey action={action} step={decision.Step} reason={decision.Reason}");
        switch (decision.Step)
        {
            case WydalanieHotkeyStep.Feedback:
                if (decision.FeedbackCode is { } code)
                {
                    ShowWydalanieToast(code);
                }

                break;
            case WydalanieHotkeyStep.Send:
                OnWydalanieAction(action, fromHotkey: true);
                break;
        }
    }

    /// <summary>
    /// ShowErrors counts only when it is explicitly true, so a missing Wydalanie object gives
    /// false. The toast is owned by this window only while the window is loaded and visible, and
    /// its error flag is set when the feedback is not ok.
    /// </summary>
    private void ShowWydalanieToast(string code)
    {
        var (text, ok) = WydalanieCardState.HotkeyFeedback(
            code, _currentPlayer.Wydalanie?.ShowErrors == true);
        ToastWindow.ShowMessage(IsLoaded && IsVisible ? this : null,
            $"{Loc.T("Wyd_Title")}: {text}", !ok);
    }
}
