namespace Alvefen.Overlay.Services;

/// <summary>Result kind of <see cref="PresenceSwitchDecider"/>.</summary>
public enum PresenceSwitchKind
{
    Stay,
    Switch,
    CurrentServerUnavailable,
}
