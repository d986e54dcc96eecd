namespace Alvefen.Overlay.Modules.Wydalanie;

/// <summary>
/// Ausgabezustand der Kachel.
/// </summary>
public sealed record WydalanieCardModel(
    double? StomachPercent,
    bool ShowPoop,
    bool ShowStop,
    bool PoopEnabled,
    bool StopEnabled,
    int? CountdownSeconds,
    string CountdownText,
    string StatusText,
    WydalanieTone Tone);
