namespace Alvefen.Overlay.Services;

/// <summary>State of the skin page after a read (Empty before any).</summary>
public enum SkinPageState
{
    Empty,
    Ready,
    NoActiveDino,
    AccessDenied,
    SkinUnavailable,
    Error,
}

/// <summary>Result of loading a preset or an imported skin into the editor.</summary>
public enum PresetLoadResult
{
    Loaded,
    EditorNotReady,
    WrongSpecies,
    NoValidColors,
}
