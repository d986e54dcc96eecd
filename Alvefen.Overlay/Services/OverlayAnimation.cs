namespace Alvefen.Overlay.Services;

/// <summary>
/// Whether value-change animations play at all. Consumers subscribe to
/// <see cref="Changed"/> instead of reading the flag once, so the preference
/// takes effect without a restart.
/// </summary>
public static class OverlayAnimation
{
    private static bool _enabled = true;

    public static bool IsEnabled
    {
        get => _enabled;
        private set
        {
            // Assigning the current value raises nothing, so subscribers hear only real changes.
            if (_enabled == value) return;
            _enabled = value;
            Changed?.Invoke();
        }
    }

    public static event Action? Changed;

    public static void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
    }

    /// <summary>
    /// Leaves animations enabled and raises <see cref="Changed"/>, so consumers
    /// restart what they show.
    /// </summary>
    public static void Restart()
    {
        // The field is written directly because the setter's equality check would swallow the
        // event. Animations end up on even if they were off.
        _enabled = false;
        _enabled = true;
        Changed?.Invoke();
    }
}
