/*
 * Maps a player-list status string and row count to the state shown in the UI.
 */
namespace Alvefen.Overlay.Services.AldaDexAdmin;

public static class AdminPlayerListStateRules
{
    public static AdminPlayerListState From(string state, int count) => state switch
    {
        "Stale" or "RateLimited" or "Unavailable" => AdminPlayerListState.Delayed,
        _ => count == 0 ? AdminPlayerListState.Empty : AdminPlayerListState.Available,
    };
}
