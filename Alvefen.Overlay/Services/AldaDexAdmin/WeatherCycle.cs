namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// One step of the weather sequence. <c>Preset</c> is a server-side key — the client sends it BACK UNCHANGED,
/// never parses or interprets it.
/// </summary>
public sealed record WeatherStep(string Preset, int HoldSec, int TransitionSec, int Chance);
