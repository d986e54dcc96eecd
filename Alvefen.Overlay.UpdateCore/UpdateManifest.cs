using System.Text.Json;

namespace Alvefen.Overlay.UpdateCore;

/// <summary>
/// The channel's 'latest.json': the newest build, where to get it (absolute or relative to the manifest URL),
/// its exact size and SHA-256, whether it is mandatory, and release notes per language.
/// </summary>
public sealed record UpdateManifest(
    string Version, string Url, long Size, string Sha256,
    bool Mandatory = false, IReadOnlyDictionary<string, string>? ReleaseNotes = null)
{
    /// <summary>The one JSON shape of manifests, instructions and results: camelCase, every required field present.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>A mandatory build must be installed by every running build older than it.</summary>
    public bool IsMandatoryFor(string runningVersion)
        => Mandatory && SemVersion.Parse(Version).ComparePrecedenceTo(SemVersion.Parse(runningVersion)) > 0;
}
