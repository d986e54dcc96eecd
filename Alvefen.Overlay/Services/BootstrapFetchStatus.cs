namespace Alvefen.Overlay.Services;

/// <summary>How a bootstrap fetch ended; see <see cref="BootstrapFetchResult"/>.</summary>
public enum BootstrapFetchStatus
{
    Ok,
    NoActiveServer,
    Failed,
}
