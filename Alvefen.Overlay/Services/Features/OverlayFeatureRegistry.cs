namespace Alvefen.Overlay.Services.Features;

using Alvefen.Contracts;

// Runtime truth of the overlay's effective feature state: the app reads
// Mode()/Has() instead of static feature switches, so a package change
// reshapes the overlay while it runs, without a restart. None means off.
public sealed class OverlayFeatureRegistry
{
    /// <summary>
    /// The shared instance for the overlay.
    /// </summary>
    public static OverlayFeatureRegistry Current { get; } = new();

    /// <summary>
    /// Ten minutes after the last Apply or Confirm without a new one, every feature reads as None.
    /// </summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(10);

    private readonly object _gate = new();
    private Dictionary<string, EffectiveFeatureMode> _modes = new(StringComparer.Ordinal);
    private bool _licenseUsable;
    private bool _expired;

    public event Action<FeatureChange>? Changed;
    public event Action<string>? RevisionObserved;

    public string? Revision { get; private set; }
    public DateTimeOffset? ConfirmedAt { get; private set; }

    public bool LicenseUsable
    {
        // Expiry overrides a usable license.
        get { lock (_gate) return _licenseUsable && !_expired; }
    }

    public EffectiveFeatureMode Mode(string featureKey)
    {
        lock (_gate)
        {
            if (!_licenseUsable || _expired) return EffectiveFeatureMode.None;
            // Keys not in the last applied list read as None.
            return _modes.TryGetValue(featureKey, out var mode) ? mode : EffectiveFeatureMode.None;
        }
    }

    public bool Has(string featureKey) => Mode(featureKey) != EffectiveFeatureMode.None;

    // Adopt a confirmed state. Only an actual visibility change fires Changed.
    public FeatureChange Apply(
        EffectiveLicenseStateDto? license,
        IReadOnlyList<EffectiveFeatureStateDto>? features,
        string? revision,
        DateTimeOffset now)
    {
        FeatureChange change;
        lock (_gate)
        {
            // Before and after are taken under the same lock as the update, so the diff matches
            // exactly what changed.
            var before = LiveEnabledKeys();
            // A null license leaves nothing enabled, even when features are listed.
            _licenseUsable = license?.Usable ?? false;
            // When a key repeats, its last entry wins. Null features means all off.
            _modes = (features ?? Array.Empty<EffectiveFeatureStateDto>())
                .GroupBy(f => f.FeatureKey, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last().Mode, StringComparer.Ordinal);
            _expired = false;
            Revision = revision;
            ConfirmedAt = now;
            change = Diff(before, LiveEnabledKeys());
        }
        // Raised after the lock is released, so handler work does not hold _gate.
        if (change.Any) Changed?.Invoke(change);
        return change;
    }

    // A confirmation that adopted nothing: anchors the grace window without
    // claiming a state change.
    public FeatureChange Confirm(DateTimeOffset now)
    {
        FeatureChange change;
        lock (_gate)
        {
            var before = LiveEnabledKeys();
            ConfirmedAt = now;
            _expired = false;
            // The diff is non-empty only when this confirmation lifts an earlier expiry.
            change = Diff(before, LiveEnabledKeys());
        }
        if (change.Any) Changed?.Invoke(change);
        return change;
    }

    // Expired (no confirmation within Grace) = dead entitlement. Returns the
    // Disabled diff so a caller may act.
    public FeatureChange CheckGrace(DateTimeOffset now)
    {
        FeatureChange change;
        lock (_gate)
        {
            // Never confirmed, or cleared, means no expiry. Already expired returns None, so
            // Disabled is reported once per expiry. Exactly ten minutes counts as expired.
            if (_expired || ConfirmedAt is not { } at || now - at < Grace)
                return FeatureChange.None;
            var before = LiveEnabledKeys();
            // Modes are kept, so a later Confirm restores the same features without a new Apply.
            _expired = true;
            change = Diff(before, LiveEnabledKeys());
        }
        if (change.Any) Changed?.Invoke(change);
        return change;
    }

    // Dead entitlement: degrade to the default (None) everywhere.
    public FeatureChange Clear()
    {
        FeatureChange change;
        lock (_gate)
        {
            var before = LiveEnabledKeys();
            // Unlike expiry, this drops modes and ConfirmedAt, so only a new Apply can enable
            // anything again.
            _modes = new Dictionary<string, EffectiveFeatureMode>(StringComparer.Ordinal);
            _licenseUsable = false;
            _expired = false;
            Revision = null;
            ConfirmedAt = null;
            change = Diff(before, LiveEnabledKeys());
        }
        if (change.Any) Changed?.Invoke(change);
        return change;
    }

    // Reports a revision that differs from the confirmed one; adopts nothing.
    public void Observe(string? revision)
    {
        if (string.IsNullOrWhiteSpace(revision)) return;
        string? current;
        // A null Revision means any non-blank revision is reported.
        lock (_gate) current = Revision;
        if (!string.Equals(current, revision, StringComparison.Ordinal))
            RevisionObserved?.Invoke(revision);
    }

    private HashSet<string> LiveEnabledKeys()
    {
        // Callers must hold _gate, as every call site here does.
        if (!_licenseUsable || _expired) return new HashSet<string>(StringComparer.Ordinal);
        return _modes.Where(m => m.Value != EffectiveFeatureMode.None)
            .Select(m => m.Key)
            .ToHashSet(StringComparer.Ordinal);
    }

    private static FeatureChange Diff(HashSet<string> before, HashSet<string> after) => new(
        after.Except(before).OrderBy(k => k, StringComparer.Ordinal).ToList(),
        before.Except(after).OrderBy(k => k, StringComparer.Ordinal).ToList());
}

public sealed record FeatureChange(IReadOnlyList<string> Enabled, IReadOnlyList<string> Disabled)
{
    public static readonly FeatureChange None = new(Array.Empty<string>(), Array.Empty<string>());
    public bool Any => Enabled.Count > 0 || Disabled.Count > 0;
}
