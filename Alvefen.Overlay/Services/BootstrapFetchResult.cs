using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>Classified bootstrap outcome — "no server" must never look like a live bootstrap.</summary>
public sealed record BootstrapFetchResult(BootstrapResponseDto? Bootstrap, BootstrapFetchStatus Status)
{
    /// <summary>
    /// Both non-success outcomes carry a null Bootstrap, so callers must tell them apart by Status.
    /// </summary>
    public static readonly BootstrapFetchResult NoActiveServer = new(null, BootstrapFetchStatus.NoActiveServer);
    public static readonly BootstrapFetchResult Failed = new(null, BootstrapFetchStatus.Failed);
}
