using System.IO;
using System.Reflection;

namespace Alvefen.Overlay.Services;

/// <summary>
/// The edition is fixed when the binaries are built (the OverlayEdition
/// assembly metadata), so the running executable always knows which channel it
/// belongs to.
/// </summary>
public static class OverlayEdition
{
    public const string StableName = "Stable";
    public const string DevBetaName = "DevBeta";

    public static bool IsDevBeta => IsDevBetaName(Name);

    /// <summary>The folder the edition keeps its data under.</summary>
    public static string RootFolderName => RootFolderFor(Name);

    public static string RoamingRoot =>
        Path.Combine(Alvefen.Overlay.UpdateCore.AlvefenDataRoots.RoamingAppData, RootFolderName);

    public static string LocalRoot =>
        Path.Combine(Alvefen.Overlay.UpdateCore.AlvefenDataRoots.LocalAppData, RootFolderName);

    public static string OverlayDataDir => Path.Combine(RoamingRoot, "Overlay");

    public static string LogsDir => Path.Combine(OverlayDataDir, "logs");

    public static string LocalOverlayDir => Path.Combine(LocalRoot, "Overlay");

    public static string TempRoot =>
        Path.Combine(Alvefen.Overlay.UpdateCore.AlvefenDataRoots.Temp, RootFolderName);

    /// <summary>
    /// Read once per process, so the edition cannot change while running.
    /// </summary>
    public static string Name { get; } = Read(typeof(OverlayEdition).Assembly);

    internal static string Read(Assembly assembly)
    {
        var value = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "OverlayEdition")?.Value;
        // A missing or empty entry means Stable. Other unknown names are kept as they are but act
        // as stable everywhere, since only DevBeta is tested for.
        return string.IsNullOrEmpty(value) ? StableName : value;
    }

    // Every surface that identifies the overlay decorates its text through
    // one place.

    public static string? Label => LabelFor(Name);

    public static string Decorate(string text) => DecorateFor(Name, text);

    public static string DecorateFor(string edition, string? text)
    {
        var label = LabelFor(edition);
        // Stable carries no label, so the text passes through unchanged and null becomes "".
        if (label is null) return text ?? "";

        // Example: "Alvefen Overlay" becomes "Alvefen Overlay · DEV BETA". Blank text gives the
        // label alone.
        return string.IsNullOrWhiteSpace(text) ? label : $"{text} · {label}";
    }

    /// <summary>
    /// Case-insensitive, so "devbeta" also selects the beta folders, label and channel.
    /// </summary>
    public static bool IsDevBetaName(string edition) =>
        string.Equals(edition, DevBetaName, StringComparison.OrdinalIgnoreCase);

    public static string RootFolderFor(string edition) =>
        IsDevBetaName(edition) ? "Alvefen-DevBeta" : "Alvefen";

    public static string? LabelFor(string edition) => IsDevBetaName(edition) ? "DEV BETA" : null;

    /// <summary>
    /// The manifest channel this edition installs from. DevBeta reads the
    /// beta feed; stable reads the stable one.
    /// </summary>
    public static string ChannelFor(string edition) => IsDevBetaName(edition) ? "beta" : "stable";

    public static bool ChannelMatches(string edition, string channel) =>
        string.Equals(ChannelFor(edition), channel, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only surrounding whitespace is forgiven. Case and wording must match exactly, or the result
    /// is null and no update is recognised.
    /// </summary>
    public static string? EditionOfProductName(string? productName)
    {
        // Reading the installed product name back is what lets the overlay
        // recognise its own updates.
        return productName?.Trim() switch
        {
            "Alvefen Overlay" => StableName,
            "Alvefen Overlay DEV BETA" => DevBetaName,
            _ => null
        };
    }

    /// <summary>
    /// Whether an installed product is an installable update for this edition:
    /// its product name must belong to the running edition and its version text
    /// must match the manifest version.
    /// </summary>
    public static bool IsInstallableUpdate(
        string? productName, string? productVersion, string runningEdition, string manifestVersion)
    {
        var installedEdition = EditionOfProductName(productName);
        // Any running edition other than DevBeta expects the stable product name.
        var expectedEdition = IsDevBetaName(runningEdition) ? DevBetaName : StableName;
        // Only the installed version is trimmed, and the comparison is ordinal, so "1.2" does not
        // match "1.2.0".
        return installedEdition == expectedEdition
            && string.Equals(productVersion?.Trim(), manifestVersion, StringComparison.Ordinal);
    }
}
