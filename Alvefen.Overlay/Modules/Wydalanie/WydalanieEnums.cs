namespace Alvefen.Overlay.Modules.Wydalanie;

/// <summary>What the card does with a wydalanie hotkey press.</summary>
public enum WydalanieHotkeyStep
{
    Ignore,
    Feedback,
    Send,
}

/// <summary>Tone of the card's status line.</summary>
public enum WydalanieTone
{
    Neutral,
    Success,
    Warning,
}
