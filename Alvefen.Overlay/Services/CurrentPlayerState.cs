/*
 * Merges two feeds about the player into one CurrentPlayerSnapshot: server player responses
 * through ApplyPlayer and overlay samples through ApplyOverlayMe, each stamped with the injected
 * clock. Every Apply, Tick and Reset ends in Recompute, which picks the dino (fresh overlay before
 * fresh server), holds or keeps a previous dino across gaps, grades each overlay field by sample
 * age, and swaps Current for a new snapshot. Changed fires only when Same finds a content
 * difference, so recomputes where only ages moved stay silent. The Wydalanie block and live
 * nutrition are tracked beside the snapshot inputs, the block with its own WydalanieUpdated event.
 */
using System;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// The single owner of "which dino is live and whether this machine is in the world".
/// Snapshots are immutable; the state machine swaps, never mutates.
/// </summary>
public sealed partial class CurrentPlayerState
{
    /// <summary>
    /// Overlay samples received within this window can supply the overlay dino and count as
    /// Available rather than Stale.
    /// </summary>
    public static readonly TimeSpan LiveFresh = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Hard limit for overlay data: past it fields turn Unavailable, last-good fallback stops, and
    /// SampledAt caps a reported sample age at this value.
    /// </summary>
    public static readonly TimeSpan LiveExpire = TimeSpan.FromSeconds(60);
    /// <summary>
    /// A server response older than this no longer supplies a dino, online flag or fresh content.
    /// </summary>
    public static readonly TimeSpan PlayerFresh = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Game vitals are shown only while their backdated sample is at most this old.
    /// </summary>
    public static readonly TimeSpan GameVitalsFresh = TimeSpan.FromSeconds(3);
    /// <summary>
    /// How long NoActiveDino answers keep showing the previous dino after the last Recompute that
    /// found one.
    /// </summary>
    public static readonly TimeSpan OfflineConfirm = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Set by every Recompute that finds a real candidate; only Reset clears it.
    /// </summary>
    private DateTimeOffset? _lastActiveAt;
    /// <summary>
    /// Increments only when a presence or online transition is logged.
    /// </summary>
    private long _seq;
    private string _source = "init";

    private Alvefen.Contracts.CurrentPlayerResponseDto? _player;
    private DateTimeOffset? _playerAt;
    private Alvefen.Contracts.OverlayMeDto? _me;
    private DateTimeOffset? _meAt;
    /// <summary>
    /// Receipt time minus the sample's reported age, while _meAt stays the plain receipt time;
    /// field ages use this, usability windows use _meAt.
    /// </summary>
    private DateTimeOffset? _meSampledAt;
    /// <summary>
    /// Latest sample with HasData, kept so a following sample without data can still show Stale
    /// values from it.
    /// </summary>
    private Alvefen.Contracts.OverlayMeDto? _lastGoodMe;
    private DateTimeOffset? _lastGoodAt;
    private bool _overlayConnected;
    /// <summary>
    /// Separates "never told" (Loading) from "told disconnected" (NotConnected) while
    /// _overlayConnected is false.
    /// </summary>
    private bool _overlayKnown;
    private Alvefen.Contracts.LiveNutritionDto? _liveNutrition;
    private DateTimeOffset? _liveNutritionAt;
    private bool _liveNutritionCurrent;
    /// <summary>
    /// Species of the dino the current nutrition belongs to; null until the next Recompute binds
    /// it.
    /// </summary>
    private string? _liveNutritionSpecies;
    private readonly Func<DateTimeOffset> _clock;

    public CurrentPlayerState(Func<DateTimeOffset>? clock = null)
    {
        // Without an injected clock, UTC wall time is used; tests can pass a fixed clock to drive
        // ages.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        Current = CurrentPlayerSnapshot.Initial(_clock());
    }

    public CurrentPlayerSnapshot Current { get; private set; }

    /// <summary>
    /// The block observed in the latest overlay sample. It is cleared on disconnect
    /// and Reset, and is never part of the dino/server snapshot.
    /// </summary>
    public WydalanieOverlayDto? Wydalanie { get; private set; }

    /// <summary>Phase-wydalanie: overlay clock time of the shown block's own sample.</summary>
    public DateTimeOffset? WydalanieReceivedAt { get; private set; }

    /// <summary>Fires on every snapshot change (dedupe-safe).</summary>
    public event EventHandler? Changed;

    /// <summary>Phase-wydalanie: fires when a sample carries a block or the shown block
    /// appears or disappears — deliberately separate from <see cref="Changed"/>.</summary>
    public event EventHandler? WydalanieUpdated;

    /// <summary>
    /// Fires for any sample that carries a block, or when the shown block appears or disappears;
    /// e.g. a block shown, then a sample without one clears Wydalanie, so hadBlock true differs
    /// from false and the event fires.
    /// </summary>
    private void RaiseWydalanieUpdated(bool hadBlock, bool newBlock)
    {
        if (newBlock || hadBlock != (Wydalanie != null))
        {
            WydalanieUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ApplyPlayer(Alvefen.Contracts.CurrentPlayerResponseDto? response, string source = "player")
    {
        // The source text only feeds the transition log.
        _source = response is null ? source + "-failed" : source;
        // A failed response keeps the previous one; it still ages out of PlayerFresh, because
        // _playerAt is not refreshed.
        if (response is not null)
        {
            _player = response;
            _playerAt = _clock();
        }
        Recompute();
    }

    public void ApplyOverlayMe(Alvefen.Contracts.OverlayMeDto? me, bool connected)
    {
        var hadWydalanie = Wydalanie != null;
        // Connection state is recorded even when no sample arrived, so OverlayField can report
        // NotConnected instead of Loading.
        _source = !connected ? "overlay-disconnected" : (me is null ? "overlay-failed" : "overlay");
        _overlayConnected = connected;
        _overlayKnown = true;
        if (!connected)
        {
            // Disconnect clears overlay data. The player card may still show.
            _me = null;
            _meAt = null;
            _meSampledAt = null;
            // Last-good is dropped too, so no Stale values survive a disconnect.
            _lastGoodMe = null;
            _lastGoodAt = null;
            ClearLiveNutrition();
            Wydalanie = null;
            WydalanieReceivedAt = null;
        }
        else if (me is not null)
        {
            _me = me;
            _meAt = _clock();
            // Phase-wydalanie: only directly observed detail becomes shown tail data.
            Wydalanie = me.Wydalanie;
            WydalanieReceivedAt = me.Wydalanie != null ? _meAt : null;
            // Backdates by the sample's own age; e.g. received at 12:00:10 with SampleAgeMs 4000
            // gives 12:00:06.
            _meSampledAt = SampledAt(_meAt!.Value, me.SampleAgeMs);
            // Samples without data update _me but not last-good, which lets OverlayField fall back
            // to older values.
            if (me.HasData)
            {
                _lastGoodMe = me;
                _lastGoodAt = _meSampledAt;
            }
            // Uses receipt time; nutrition is then backdated by its own NutritionAgeMs.
            ApplyLiveNutrition(me.GameVitals, _meAt!.Value);
        }
        Recompute();
        // Called after Recompute so handlers of both events see the new Current.
        RaiseWydalanieUpdated(hadWydalanie, connected && me?.Wydalanie != null);
    }

    /// <summary>
    /// Absent or dead vitals and unavailable nutrition clear the live nutrition;
    /// available nutrition becomes current, anything else marks it as not current.
    /// The owned dino remains available independently.
    /// </summary>
    private void ApplyLiveNutrition(OverlayGameVitalsDto? vitals, DateTimeOffset receivedAt)
    {
        // A null vitals or null Nutrition matches none of these patterns and falls through to the
        // end, marking existing data not current without clearing it.
        if (vitals is { Present: false } or { Health: <= 0 } or { Nutrition.Available: false })
        {
            ClearLiveNutrition();
            return;
        }
        var nutrition = vitals?.Nutrition;
        if (nutrition is { Available: true })
        {
            _liveNutrition = nutrition;
            // Stamped with its own age so LiveNutritionField can grade it apart from the whole
            // sample.
            _liveNutritionAt = LiveNutrients.SampledAt(receivedAt, vitals!.NutritionAgeMs);
            _liveNutritionCurrent = true;
            // Unbinds the species so the next Recompute binds this reading to the candidate dino
            // it finds.
            _liveNutritionSpecies = null;
            return;
        }
        _liveNutritionCurrent = false;
    }

    private void ClearLiveNutrition()
    {
        _liveNutrition = null;
        _liveNutritionAt = null;
        _liveNutritionCurrent = false;
        _liveNutritionSpecies = null;
    }

    /// <summary>
    /// Ties nutrition to the first dino seen after it arrived; if a later candidate has another
    /// species (case-insensitive), the nutrition is dropped rather than shown on the wrong dino.
    /// </summary>
    private void BindLiveNutritionToDino(CurrentDinoIdentity? dino)
    {
        if (_liveNutrition == null || dino == null) return;
        if (_liveNutritionSpecies == null)
        {
            _liveNutritionSpecies = dino.Species;
            return;
        }
        if (!string.Equals(_liveNutritionSpecies, dino.Species, StringComparison.OrdinalIgnoreCase))
        {
            ClearLiveNutrition();
        }
    }

    public void Reset(bool keepOverlayConnection = false)
    {
        _player = null;
        _playerAt = null;
        _me = null;
        _meAt = null;
        _meSampledAt = null;
        _lastGoodMe = null;
        _lastGoodAt = null;
        _lastActiveAt = null;
        ClearLiveNutrition();
        // No pairing = no shown body either.
        var hadWydalanie = Wydalanie != null;
        Wydalanie = null;
        WydalanieReceivedAt = null;
        // With keepOverlayConnection the connected and known flags stay, so fields show Loading
        // instead of NotConnected.
        if (!keepOverlayConnection)
        {
            _overlayConnected = false;
            _overlayKnown = true;
        }
        // Replacing Current first matters: the keep and hold branches in Recompute read
        // Current.Dino, and with _lastActiveAt cleared no earlier dino can return.
        Current = CurrentPlayerSnapshot.Initial(_clock());
        Recompute();
        // Raised unconditionally because Recompute compares against the fresh Initial snapshot and
        // may find no difference.
        Changed?.Invoke(this, EventArgs.Empty);
        RaiseWydalanieUpdated(hadWydalanie, false);
    }

    /// <summary>Periodic re-evaluation (sample ages get older without new data).</summary>
    public void Tick()
    {
        _source = "tick";
        Recompute();
    }

    private void Recompute()
    {
        var now = _clock();
        var playerUsable = _playerAt is { } pa && now - pa <= PlayerFresh;
        // Null when no overlay sample has been received since the last clear.
        var ageSinceUpdate = _meAt is { } ua ? now - ua : (TimeSpan?)null;
        var meUsable = ageSinceUpdate is { } u && u <= LiveFresh;
        // Per-value last-good stays usable this long before detail is dropped while connected.
        var meUsableForState = ageSinceUpdate is { } ur && ur <= LiveExpire;

        // --- candidate dino ----------------------------------------------------
        CurrentDinoIdentity? overlayDino = null;
        // The overlay dino needs a sample received within LiveFresh that has data, is online and
        // names a non-blank species.
        if (meUsable && _me is { HasData: true, Online: true } && !string.IsNullOrWhiteSpace(_me.Species))
        {
            overlayDino = new CurrentDinoIdentity(_me.Species.Trim(), _me.Female, _me.Growth, "overlay");
        }

        CurrentDinoIdentity? serverDino = null;
        // The server dino needs a response within PlayerFresh with Found, an online player, a
        // character and a non-blank species.
        if (playerUsable
            && _player is { Found: true, Player.Online: true, Player.Character: not null } p
            && !string.IsNullOrWhiteSpace(p.Player!.Character!.Species))
        {
            serverDino = new CurrentDinoIdentity(
                p.Player!.Character!.Species.Trim(),
                p.Player.Character.Female,
                p.Player.Character.Growth,
                "server");
        }

        // Overlay F10 wins over Alvefen server data.
        var candidate = overlayDino ?? serverDino;

        // Fresh content without a candidate means a real "no active dino" answer, as opposed to
        // knowing nothing.
        var hasAnyFreshContent = playerUsable
            || (meUsable && _me is { HasData: true });
        var anyPlayerData = hasAnyFreshContent;

        var presence = candidate is not null
            ? DinoPresence.Active
            : anyPlayerData
                ? DinoPresence.NoActiveDino
                : DinoPresence.Unknown;
        // Held or kept dinos do not refresh this, so the OfflineConfirm window runs from the last
        // real answer.
        if (candidate is not null) _lastActiveAt = now;

        // Without any current data the previous dino is kept.
        if (presence == DinoPresence.Unknown && Current.Dino is { } kept)
        {
            // With no usable data at all, the previous dino stays Active for as long as nothing
            // arrives, unlike the time-limited hold below.
            candidate = kept;
            presence = DinoPresence.Active;
        }

        // A short gap after the last active answer keeps the previous dino
        // until OfflineConfirm has passed.
        var held = false;
        // E.g. last real answer at t=0: a NoActiveDino result at t=10s still shows the old dino;
        // at t=15s the strict < fails and NoActiveDino stands.
        if (presence == DinoPresence.NoActiveDino
            && Current.Dino is { } prev
            && _lastActiveAt is { } la
            && now - la < OfflineConfirm)
        {
            candidate = prev;
            presence = DinoPresence.Active;
            held = true;
        }
        // Runs on the final candidate, including a kept or held dino, before the nutrition field
        // is built.
        BindLiveNutritionToDino(candidate);

        // Any real or held dino means online; otherwise a fresh server flag, then a fresh overlay
        // sample with data, then the previous value.
        bool? isOnline =
            (overlayDino ?? serverDino) is not null || held
                ? true
                : playerUsable
                    ? _player?.Player?.Online
                    : meUsable && _me is { HasData: true }
                        ? _me.Online
                        : Current.IsOnline;

        // --- live vitals (overlay only, never from cached/reset data) ----
        LiveData<OverlayGameVitalsDto>? gameVitals = null;
        // Vitals come only from the latest live sample; e.g. received 2s ago with AgeMs 1500 gives
        // a 3.5s age, beyond GameVitalsFresh, so no vitals are shown.
        if (_overlayConnected && _me?.GameVitals is { } vit && CarriesVitals(vit)
            && _meAt is { } vAt)
        {
            var sampled = SampledAt(vAt, vit.AgeMs);
            if (now - sampled <= GameVitalsFresh)
            {
                gameVitals = new LiveData<OverlayGameVitalsDto>(
                    LiveDataStatus.Available, vit, sampled);
            }
        }

        // Stamina needs a finite non-negative value, and its maximum is kept only when positive.
        var next = new CurrentPlayerSnapshot(
            presence,
            candidate,
            isOnline,
            _overlayConnected,
            OverlayField(x => x.Nutrition, now, meUsableForState),
            OverlayField(x => x.Mutations, now, meUsableForState),
            OverlayField(x => x.Prime, now, meUsableForState),
            OverlayField(x => x.Position, now, meUsableForState),
            OverlayField(x => x.Stamina is { } s && double.IsFinite(s) && s >= 0
                    ? new StaminaValue(s, x.MaxStamina is { } m && m > 0 ? m : null)
                    : (StaminaValue?)null, now, meUsableForState),
            now,
            OverlayField(x => NutrientScale.FromMaxHunger(x.MaxHunger), now, meUsableForState),
            OverlayField(LiveVitals.From, now, meUsableForState),
            gameVitals,
            _playerAt,
            LiveNutritionField(now));

        // Compare meaningful content: presence+dino+current-state flag+all data
        // fields. `_source` and age-only changes don't push the UI.
        var changed = !Same(Current, next);
        // Only presence or online transitions are logged, with the reason chosen in the same order
        // as the presence decision above.
        if (Current.Presence != next.Presence
            || Current.IsOnline != next.IsOnline)
        {
            var reason = candidate is not null && !held
                ? "active-answer"
                : held
                    ? "held-within-confirm"
                    : anyPlayerData
                        ? "confirmed-offline"
                        : "no-authoritative-answer";
            OverlayRuntimeLog.Live(
                "PLAYER-STATE",
                $"seq={++_seq} source={_source} "
                + $"old={Current.Presence}/{Flag(Current.IsOnline)} "
                + $"new={next.Presence}/{Flag(next.IsOnline)} reason={reason} "
                + $"playerAge={AgeText(_playerAt, now)} meAge={AgeText(_meAt, now)} "
                + $"hasData={(_me is null ? "-" : _me.HasData ? "yes" : "no")} "
                + $"providerOnline=player:{Flag(_player?.Player?.Online)},overlay:{Flag(_me?.Online)}");
        }
        // Logs when the live nutrition status, MaxHunger or Malnutrition changes.
        if (Current.LiveNutrition?.Status != next.LiveNutrition?.Status
            || Current.LiveNutrition?.Value?.MaxHunger != next.LiveNutrition?.Value?.MaxHunger
            || Current.LiveNutrition?.Value?.Malnutrition != next.LiveNutrition?.Value?.Malnutrition)
        {
            var final = next.LiveNutrition?.Value;
            var raw = next.Nutrition.Value;
            var capacity = next.NutrientCapacity?.Value;
            double? ageS = next.LiveNutrition?.UpdatedAt is { } tested ? (now - tested).TotalSeconds : null;
            OverlayRuntimeLog.Live("NUTRIENTS",
                FormattableString.Invariant($"getnexis={next.LiveNutrition?.Status.ToString() ?? "-"} raw={final?.Carb:0.##}/{final?.Protein:0.##}/{final?.Lipid:0.##} maxHunger={final?.MaxHunger:0.##} malnutrition={final?.Malnutrition} ageS={ageS:0.0}")
                + FormattableString.Invariant($" aldadex raw={raw?.Carb:0.##}/{raw?.Protein:0.##}/{raw?.Lipid:0.##} capacity={capacity?.Max:0.##} growth={candidate?.Growth:0.###} species={candidate?.Species ?? "-"}"));
        }

        // Swapped after logging so the log lines could still compare the old Current with next.
        Current = next;
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Grades nutrition by its own stamp: within LiveNutrients.Expire it is Available if current
    /// and within LiveNutrients.Fresh, else Stale. Expired data is cleared here, so a later reading
    /// is needed to show it again.
    /// </summary>
    private LiveData<LiveNutritionDto> LiveNutritionField(DateTimeOffset now)
    {
        if (!_overlayConnected)
        {
            return new LiveData<LiveNutritionDto>(
                _overlayKnown ? LiveDataStatus.NotConnected : LiveDataStatus.Loading,
                null,
                null);
        }
        if (_liveNutrition is { } data && _liveNutritionAt is { } tested)
        {
            var age = now - tested;
            if (age <= LiveNutrients.Expire)
            {
                return new LiveData<LiveNutritionDto>(
                    _liveNutritionCurrent && age <= LiveNutrients.Fresh ? LiveDataStatus.Available : LiveDataStatus.Stale,
                    data,
                    tested);
            }
            ClearLiveNutrition();
        }
        if (_me != null)
        {
            // A sample exists but has no usable nutrition, which differs from still waiting for
            // the first sample.
            return new LiveData<LiveNutritionDto>(LiveDataStatus.Unavailable, null, null);
        }
        return new LiveData<LiveNutritionDto>(LiveDataStatus.Loading, null, null);
    }

    /// <summary>
    /// Decides in order: not connected, no sample yet, whole state expired, last-good fallback,
    /// missing value, then Available or Stale by sample age.
    /// </summary>
    private LiveData<T> OverlayField<T>(Func<Alvefen.Contracts.OverlayMeDto, T?> pick, DateTimeOffset now, bool meUsable) where T : class
    {
        if (!_overlayConnected)
        {
            return new LiveData<T>(
                _overlayKnown ? LiveDataStatus.NotConnected : LiveDataStatus.Loading,
                null, null);
        }
        if (_me is null || _meAt is null)
        {
            return new LiveData<T>(LiveDataStatus.Loading, null, null);
        }

        // Falls back to the receipt time when no backdated time is set.
        var sampled = _meSampledAt ?? _meAt.Value;
        var age = now - sampled;
        // Whole-state expiry: stop showing anything once the absolutely last
        // good sample is so old that connection can no longer count as live.
        if (!meUsable || age > LiveExpire)
        {
            return new LiveData<T>(LiveDataStatus.Unavailable, null, sampled);
        }

        // Values are taken only from samples with data; otherwise the last-good branch may answer.
        var current = _me.HasData ? pick(_me) : null;

        // Last-good values are stamped with their own older time, so the UI can show how old they
        // are.
        if (current is null && !_me.HasData && _lastGoodMe is not null && _lastGoodAt is { } good
            && now - good <= LiveExpire)
        {
            var lastGood = pick(_lastGoodMe);
            if (lastGood is not null)
            {
                return new LiveData<T>(LiveDataStatus.Stale, lastGood, good);
            }
        }

        if (current is null)
        {
            return new LiveData<T>(LiveDataStatus.Unavailable, null, sampled);
        }

        // E.g. a sample backdated 12s is Stale, 5s is Available; past 60s the expiry check above
        // already returned Unavailable.
        var status = age <= LiveFresh ? LiveDataStatus.Available : LiveDataStatus.Stale;
        return new LiveData<T>(status, current, sampled);
    }

    /// <summary>A game-vitals reading says something: no dino, or a dino with at least one metric.</summary>
    private static bool CarriesVitals(OverlayGameVitalsDto v) =>
        !v.Present || v.Health is not null || v.Hunger is not null || v.Thirst is not null
        || v.Stamina is not null || v.Growth is not null;

    /// <summary>
    /// Null, NaN or infinite ages count as 0, and ages are clamped to 0..LiveExpire; e.g. ageMs
    /// 90000 backdates by 60s, -500 by nothing.
    /// </summary>
    internal static DateTimeOffset SampledAt(DateTimeOffset receivedAt, double? ageMs)
    {
        var clamped = ageMs is { } a && double.IsFinite(a)
            ? Math.Clamp(a, 0, LiveExpire.TotalMilliseconds)
            : 0;
        return receivedAt - TimeSpan.FromMilliseconds(clamped);
    }

    /// <summary>
    /// Live nutrition is compared by status and value only, and game vitals only by whether a
    /// reading exists and its Present flag, so changing vital numbers alone do not raise Changed.
    /// </summary>
    private static bool Same(CurrentPlayerSnapshot a, CurrentPlayerSnapshot b)
    {
        return a.Presence == b.Presence
            && Equals(a.Dino, b.Dino)
            && a.IsOnline == b.IsOnline
            && a.OverlayConnected == b.OverlayConnected
            && a.Nutrition == b.Nutrition
            && a.Mutations == b.Mutations
            && a.Prime == b.Prime
            && a.Position == b.Position
            && a.Stamina == b.Stamina
            && a.NutrientCapacity == b.NutrientCapacity
            && a.Vitals == b.Vitals
            && a.LiveNutrition?.Status == b.LiveNutrition?.Status
            && Equals(a.LiveNutrition?.Value, b.LiveNutrition?.Value)
            && (a.GameVitals == null) == (b.GameVitals == null)
            && a.GameVitals?.Value?.Present == b.GameVitals?.Value?.Present;
    }

    /// <summary>Phase-30: missing-state text. No-active business state is never an error.</summary>
    public static string MissingText(CurrentPlayerSnapshot s, LiveDataStatus status, string unavailable)
    {
        // NoActiveDino overrides the field status, so that state never reads as loading or
        // disconnected.
        if (s.Presence == DinoPresence.NoActiveDino)
        {
            return Loc.T("Live_NoActiveDinoSentence");
        }
        return status switch
        {
            LiveDataStatus.Loading => Loc.T("Live_Loading"),
            LiveDataStatus.NotConnected => Loc.T("Live_NotConnected"),
            _ => unavailable,
        };
    }

    /// <summary>
    /// Log text for a tri-state flag, with "?" for unknown.
    /// </summary>
    private static string Flag(bool? value) => value is null ? "?" : value.Value ? "online" : "offline";

    internal static string AgeText(DateTimeOffset? at, DateTimeOffset now)
        => at is { } t ? $"{(now - t).TotalSeconds:0.0}s" : "-";
}
