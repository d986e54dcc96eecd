/*
 * Holds the client-side state behind one overlay card. It throttles sends of a hotkey action,
 * remembers each send's outcome for a few seconds, hides the card after a 404 until fresher data
 * arrives, and runs a local countdown from the seconds the server sends. Callers bracket each send
 * with TryBegin and Complete. Build runs per render and turns the latest server DTO plus this
 * state into a card model. DecideHotkey reuses Build to choose between ignoring, giving feedback
 * or sending. All timing comes from the injected clock.
 */
using Alvefen.Contracts;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay.Modules.Wydalanie;

/// <summary>
/// FeedbackCode is set only with the Feedback step and is a result code that HotkeyFeedback can
/// turn into text.
/// </summary>
public sealed record WydalanieHotkeyDecision(
    WydalanieHotkeyStep Step,
    string Reason,
    string? FeedbackCode = null);

public sealed class WydalanieCardState
{
    /// <summary>
    /// How long a completed send's outcome takes priority in Status over the server's own state;
    /// the boundary is inclusive.
    /// </summary>
    public static readonly TimeSpan ResultShownFor = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Minimum quiet time after a send completes before TryBegin allows another; Build derives its
    /// clear flag from the same gap.
    /// </summary>
    public static readonly TimeSpan SendGap = TimeSpan.FromMilliseconds(750);

    internal const string RateLimitedOutcome = "overlay_rate_limited";
    internal const string FailedOutcome = "overlay_failed";

    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Countdown base: the mode and seconds last seen from the server and when that DTO was
    /// received.
    /// </summary>
    private (string Mode, int Seconds, DateTimeOffset ReceivedAt)? _anchor;
    /// <summary>
    /// Set when the server answered 404; DTOs received at or before this moment yield no card.
    /// </summary>
    private DateTimeOffset? _hiddenAt;
    private (string Outcome, DateTimeOffset At)? _last;
    private DateTimeOffset? _lastSendEndedAt;

    public WydalanieCardState(Func<DateTimeOffset>? clock = null)
    {
        // Defaults to UTC now; an injected clock controls every timing rule below.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public bool InFlight { get; private set; }

    public bool TryBegin()
    {
        if (InFlight)
            return false;
        // Example: a send completed at 12.000 s means a retry at 12.500 s is refused and one at
        // 12.750 s is allowed.
        if (_lastSendEndedAt is { } ended && _clock() - ended < SendGap)
            return false;

        InFlight = true;
        return true;
    }

    /// <summary>
    /// Meant to follow a successful TryBegin: it clears InFlight and starts the send gap whatever
    /// the result, then returns a result code for display.
    /// </summary>
    public string Complete(ApiResult<WydalanieActionResultDto> result)
    {
        var now = _clock();
        InFlight = false;
        _lastSendEndedAt = now;

        // A success with an empty or missing code is treated like an error and, with no error
        // code, maps to overlay_failed.
        if (result.Ok && result.Value?.Code is { Length: > 0 } code)
        {
            _last = (code, now);
            return code;
        }

        // A 404 hides the card until a DTO received after now arrives and drops the old result and
        // countdown; 'disabled' is returned but not remembered.
        if (result.Error?.Code == "http_404")
        {
            _hiddenAt = now;
            _last = null;
            _anchor = null;
            return "disabled";
        }

        // Any unlisted error code, or a null error, becomes overlay_failed.
        var outcome = result.Error?.Code switch
        {
            "wydalanie_rate_limited" or "http_429" => RateLimitedOutcome,
            "wydalanie_invalid_action" => "invalid_command",
            _ => FailedOutcome,
        };
        _last = (outcome, now);
        return outcome;
    }

    /// <summary>
    /// Same visibility test as the start of Build, but read-only: it never clears _hiddenAt.
    /// </summary>
    public bool Offered(WydalanieOverlayDto? dto, DateTimeOffset? receivedAt)
        => dto is not null && receivedAt is { } received && (_hiddenAt is not { } hidden || received > hidden);

    public WydalanieHotkeyDecision DecideHotkey(
        string? action,
        WydalanieOverlayDto? dto,
        DateTimeOffset? receivedAt)
    {
        if (!WydalanieActions.IsKnown(action))
            return new WydalanieHotkeyDecision(WydalanieHotkeyStep.Ignore, "unknown-action");

        // Build also updates the countdown anchor and may lift the 404 hide, so deciding a hotkey
        // has the same side effects as rendering.
        var model = Build(dto, receivedAt);
        if (model is null)
            return new WydalanieHotkeyDecision(WydalanieHotkeyStep.Ignore, "no-card");

        // Any known action other than poop is judged by the stop flag; a hidden action gets
        // 'disabled' feedback, while a visible but not enabled one is ignored silently.
        var show = action == "poop" ? model.ShowPoop : model.ShowStop;
        if (!show)
            return new WydalanieHotkeyDecision(WydalanieHotkeyStep.Feedback, "not-allowed", "disabled");
        if (!model.PoopEnabled)
            return new WydalanieHotkeyDecision(WydalanieHotkeyStep.Ignore, "busy");

        return new WydalanieHotkeyDecision(WydalanieHotkeyStep.Send, "send");
    }

    public static (string Message, bool Fade) HotkeyFeedback(string code, bool showErrors)
    {
        var message = Shown(code, showErrors);
        // Fade is true only for the two success codes.
        var fade = code is "started" or "stopped";
        return (message, fade);
    }

    /// <summary>
    /// Returns to the freshly constructed state, dropping any 404 hide, pending result and send
    /// gap.
    /// </summary>
    public void Reset()
    {
        _anchor = null;
        _hiddenAt = null;
        _last = null;
        _lastSendEndedAt = null;
        InFlight = false;
    }

    public WydalanieCardModel? Build(WydalanieOverlayDto? dto, DateTimeOffset? receivedAt)
    {
        if (dto is null || receivedAt is not { } received)
        {
            // Missing data also drops the anchor, so a later DTO starts a fresh countdown.
            _anchor = null;
            return null;
        }
        if (_hiddenAt is { } hidden)
        {
            if (received <= hidden)
                return null;
            // The first newer DTO lifts the hide for good.
            _hiddenAt = null;
        }

        var now = _clock();
        var countdown = Countdown(dto, received, now);
        var excreting = string.Equals(dto.Mode, "excreting", StringComparison.Ordinal);
        // Actions are usable only when nothing is in flight and the send gap has passed; the
        // second enabled flag also needs excreting mode.
        var clear = !InFlight && (_lastSendEndedAt is not { } ended || now - ended >= SendGap);

        // Shown only when the server allows status, clamped to 0–100, so 112 becomes 100.
        var stomach = dto.ShowStatus && dto.StomachPercent is { } value
            ? (double?)Math.Clamp(value, 0, 100)
            : null;
        var line = countdown is { } seconds
            ? Loc.F(
                string.Equals(dto.Mode, "locked", StringComparison.Ordinal)
                    ? "Wyd_Countdown_Locked" : "Wyd_Countdown_Excreting", seconds)
            : null;
        var (message, tone) = Status(dto, countdown.HasValue, now);

        return new WydalanieCardModel(stomach, dto.AllowPoop, dto.AllowStop, clear, clear && excreting,
            countdown, line, message, tone);
    }

    internal int? Countdown(WydalanieOverlayDto dto, DateTimeOffset receivedAt, DateTimeOffset now)
    {
        if (dto.Mode is not ("excreting" or "locked") || dto.SecondsLeft is not { } raw)
        {
            _anchor = null;
            return null;
        }

        var seconds = Math.Max(0, raw);
        // The anchor is kept while mode and seconds repeat, so identical polls don't restart the
        // countdown; a changed value re-anchors at this DTO's receive time.
        if (_anchor is not { } anchor || anchor.Mode != dto.Mode || anchor.Seconds != seconds)
        {
            anchor = (dto.Mode, seconds, receivedAt);
            _anchor = anchor;
        }

        // Example: 30 seconds received at t, now t+7.6 s gives elapsed 7 and result 23; a receive
        // time in the future counts as 0 elapsed, and the result never drops below 0.
        var elapsed = (int)Math.Floor(Math.Max(0, (now - anchor.ReceivedAt).TotalSeconds));
        return Math.Max(0, anchor.Seconds - elapsed);
    }

    private (string? Message, WydalanieTone Tone) Status(
        WydalanieOverlayDto dto, bool hasCountdown, DateTimeOffset now)
    {
        // Checks run in priority order: sending, recent own result, mod state, player online,
        // countdown, then mode.
        if (InFlight)
            return (Loc.T("Wyd_Sending"), WydalanieTone.Neutral);

        if (_last is { } last && now - last.At <= ResultShownFor)
        {
            var success = last.Outcome is "started" or "stopped";
            return (Shown(last.Outcome, dto.ShowErrors),
                success ? WydalanieTone.Success : WydalanieTone.Warning);
        }
        if (!string.Equals(dto.ModState, "ok", StringComparison.Ordinal))
            return (Shown(dto.ModState, dto.ShowErrors), WydalanieTone.Warning);
        if (!dto.PlayerOnline)
            return (Shown("player_offline", dto.ShowErrors), WydalanieTone.Warning);
        if (hasCountdown)
            return (null, WydalanieTone.Neutral);

        return dto.Mode switch
        {
            "excreting" => (Loc.T("Wyd_Status_Running"), WydalanieTone.Neutral),
            "locked" => (Loc.T("Wyd_Status_Locked"), WydalanieTone.Neutral),
            _ => (null, WydalanieTone.Neutral),
        };
    }

    internal static string Shown(string? code, bool showErrors)
    {
        // Success codes are always spelled out, other codes only when showErrors is on, with
        // unknown ones falling back to the failed text; otherwise everything collapses to a
        // generic not-possible message.
        if (code is "started" or "stopped" || showErrors)
            return Loc.T(KeyFor(code) ?? "Wyd_Result_Failed");
        return Loc.T("Wyd_Result_NotPossible");
    }

    /// <summary>
    /// Null means the code has no localization key.
    /// </summary>
    internal static string? KeyFor(string? code) => code switch
    {
        "started" => "Wyd_Result_Started",
        "stopped" => "Wyd_Result_Stopped",
        "already_running" => "Wyd_Result_AlreadyRunning",
        "locked" => "Wyd_Result_Locked",
        "bleeding" => "Wyd_Result_Bleeding",
        "not_needed" => "Wyd_Result_NotNeeded",
        "crouch_required" => "Wyd_Result_CrouchRequired",
        "not_running" => "Wyd_Result_NotRunning",
        "player_offline" => "Wyd_Result_PlayerOffline",
        "no_dino" => "Wyd_Result_NoDino",
        "invalid_command" => "Wyd_Result_InvalidCommand",
        "mod_not_loaded" or "bridge_unavailable" or "agent_offline" => "Wyd_Result_ModUnreachable",
        "disabled" => "Wyd_Result_Disabled",
        "timeout" => "Wyd_Result_Timeout",
        RateLimitedOutcome => "Wyd_Result_RateLimited",
        FailedOutcome => "Wyd_Result_Failed",
        _ => null,
    };
}
