namespace Alvefen.Overlay.Services.Live;

/// <summary>
/// The live reconnect/backoff law.
/// Fixed ladder [1 s, 2 s, 4 s, 8 s, 15 s], ±20 % jitter; the caller resets it after a healthy connection.
/// </summary>
public static class LiveBackoff
{
    private static readonly double[] Steps = { 1, 2, 4, 8, 15 };

    /// <summary>Delay before the next connection attempt. <paramref name="attempt"/> = consecutive failures since the last
    /// healthy connection (0 = first failure → 1 s), clamped to the 15 s top rung — the ladder NEVER grows past it and never
    /// exhausts. <paramref name="random01"/> ∈ [0,1] supplies ±20 % jitter (0 → −20 %, 1 → +20 %). After a healthy connection
    /// the caller passes attempt 0 again, resetting to the shortest wait.
    /// </summary>
    public static TimeSpan Delay(int attempt, double random01)
    {
        // A negative attempt clamps to the first rung, and anything past four stays at 15 s. So
        // the longest possible wait is 15 × 1.2 = 18 s.
        var baseSeconds = Steps[Math.Clamp(attempt, 0, Steps.Length - 1)];
        // For example, attempt 3 with random01 = 0.75 gives 8 × 1.1 = 8.8 s. Out-of-range randoms
        // are clamped, so jitter never exceeds ±20 %.
        var factor = 1.0 + (Math.Clamp(random01, 0.0, 1.0) * 0.4 - 0.2);
        return TimeSpan.FromSeconds(baseSeconds * factor);
    }
}
