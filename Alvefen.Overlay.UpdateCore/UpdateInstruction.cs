namespace Alvefen.Overlay.UpdateCore;

/// <summary>The broker request: parent identity, both sealed paths, size, hash, expiry, nonce.</summary>
public sealed record UpdateInstruction(
    int ParentPid, long ParentStartTicks, string TargetPath, string ReadyPath,
    string Version, long Size, string Sha256, DateTimeOffset ExpiresAt, string Nonce);
