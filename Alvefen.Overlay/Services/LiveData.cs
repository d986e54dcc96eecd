/*
 * Pairs a reference value with a load status and update time; Loading starts with neither.
 */
namespace Alvefen.Overlay.Services;

public sealed record LiveData<T>(LiveDataStatus Status, T? Value, DateTimeOffset? UpdatedAt)
    where T : class
{
    public static LiveData<T> Loading() => new(LiveDataStatus.Loading, null, null);

    /// <summary>
    /// Requires both a non-null Value and a status of Available or Stale.
    /// </summary>
    public bool HasValue => Value is not null
        && Status is LiveDataStatus.Available or LiveDataStatus.Stale;
}
