namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>What the admin player list shows: players, an empty roster, or a delayed/unavailable source.</summary>
public enum AdminPlayerListState
{
    Available,
    Empty,
    Delayed,
}
