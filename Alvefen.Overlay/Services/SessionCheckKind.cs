namespace Alvefen.Overlay.Services;

/// <summary>Verdict of a session probe; see <see cref="SessionCheck"/>.</summary>
public enum SessionCheckKind
{
    Valid,
    Rejected,
    Transient,
}
