using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>Why a garage action is temporarily blocked. <see cref="Any"/> is the server's default cooldown.</summary>
internal enum GarageCooldownKind
{
    Any,
    Garage,
    Swap
}

/// <summary>
/// Silent, deterministic, server-authoritative cooldown holder. Pure value
/// logic: an injectable clock, no UI, no I/O; safe to test and to reset on login.
/// </summary>
internal sealed class GarageCooldownState
{
    private readonly Func<DateTimeOffset> _clock;
    private readonly Dictionary<GarageCooldownKind, DateTimeOffset> _until = [];
    private string? _scope;

    public GarageCooldownState(Func<DateTimeOffset>? clock = null)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Seconds from an authoritative garage_cooldown error, otherwise null.</summary>
    public static int? CooldownSeconds(ApiError? error) =>
        error is { Code: "garage_cooldown" } && error.RetryAfterSeconds is { } seconds
            ? ApiErrorParser.Clamp(seconds)
            : null;

    /// <summary>Which cooldown an error describes, derived from the server CooldownType.</summary>
    public static GarageCooldownKind KindOf(ApiError? error) => error?.Garage?.CooldownType switch
    {
        "garage" => GarageCooldownKind.Garage,
        "swap" => GarageCooldownKind.Swap,
        _ => GarageCooldownKind.Any
    };

    public void Start(string scope, int seconds, GarageCooldownKind kind = GarageCooldownKind.Any)
    {
        if (!string.Equals(scope, _scope, StringComparison.Ordinal)) _until.Clear();
        _scope = scope;
        _until[kind] = _clock().AddSeconds(ApiErrorParser.Clamp(seconds));
    }

    /// <summary>Remaining seconds for this scope; unknown or other scopes hold no cooldown.</summary>
    public int RemainingSeconds(string scope) =>
        Remaining(scope, GarageCooldownKind.Any, GarageCooldownKind.Garage, GarageCooldownKind.Swap);

    /// <summary>Remaining seconds for a concrete action; every action also follows the default cooldown.</summary>
    public int RemainingSeconds(string scope, GarageAction action) =>
        Remaining(scope, GarageCooldownKind.Any,
            action != GarageAction.Swap ? GarageCooldownKind.Garage : GarageCooldownKind.Swap);

    /// <summary>Remaining seconds for one cooldown kind.</summary>
    public int RemainingSeconds(string scope, GarageCooldownKind kind) =>
        Remaining(scope, kind);

    public bool IsActive(string scope) => RemainingSeconds(scope) > 0;

    public void Reset()
    {
        _scope = null;
        _until.Clear();
    }

    private int Remaining(string scope, params GarageCooldownKind[] kinds)
    {
        if (_until.Count == 0) return 0;
        if (!string.Equals(scope, _scope, StringComparison.Ordinal))
        {
            // A new snapshot scope (other dino/user) clears the cooldown instead of leaking it.
            Reset();
            return 0;
        }

        var now = _clock();
        foreach (var kind in _until.Where(u => u.Value <= now).Select(u => u.Key).ToList())
            _until.Remove(kind);

        var remaining = kinds.Select(k => _until.TryGetValue(k, out var end) ? end - now : TimeSpan.Zero)
            .DefaultIfEmpty(TimeSpan.Zero).Max();
        return remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalSeconds);
    }

    /// <summary>
    /// Pure availability gate: the live cooldown always wins and explains itself in
    /// the tooltip; the action tooltip comes back as soon as the countdown runs out.
    /// </summary>
    public static (bool Enabled, string? ToolTip) Gate(bool enabled, string? toolTip,
        int remainingSeconds, string cooldownToolTip) =>
        remainingSeconds > 0 && enabled ? (false, cooldownToolTip) : (enabled, toolTip);
}
