using System.Globalization;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// One <em>active</em> auto-restart schedule slot as admin-safe list copy.
/// <see cref="Time"/> is the raw <c>HH:mm</c> value expressed in the schedule's timezone;
/// <see cref="Position"/> is its fraction (0–1) of that timezone's wall-clock day.
/// </summary>
public sealed record AutoRestartSlot(TimeSpan Time, double Position, DateTimeOffset? Next, TimeSpan? Until)
{
    /// <summary>"HH:mm" label (invariant — it is a schedule time, not governed copy).</summary>
    public string Label => Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
}
