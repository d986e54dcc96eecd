namespace Alvefen.Overlay.UpdateCore;

/// <summary>The UI states of the update flow.</summary>
public enum UpdateState
{
    /// <summary>
    /// Members use default numbering, so reordering them changes their underlying values.
    /// </summary>
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    ReadyToInstall,
    Installing,
    Failed,
}
