namespace Alvefen.Overlay.Services;

/// <summary>Start decision over the player's servers; see <see cref="ServerSelectionPlanner"/>.</summary>
public enum ServerSelectionDecisionKind
{
    NoMembership,
    AutoSelect,
    RequireSelection,
    Unavailable,
}
