/*
 * Looks up bundled artwork for a species name in the Assets/Dinos folder next to the executable
 * and returns it as a frozen WPF image. Resolve caches each answer per species, ignoring case and
 * including misses, so each species is searched on disk once per service instance. Files added
 * later are not seen for a species that was already looked up.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Resolves optional, locally bundled species artwork without fetching external URLs.
/// PNG, JPG/JPEG and WebP artwork can be added by copying assets into the output directory.
/// </summary>
public interface IDinosaurAssetService
{
    ImageSource? Resolve(string species);
}

public sealed class DinosaurAssetService : IDinosaurAssetService
{
    private readonly string _folder;
    private readonly Dictionary<string, ImageSource?> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private readonly string[] _extensions = ["*.png", "*.jpg", "*.jpeg", "*.webp"];

    public DinosaurAssetService()
    {
        _folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Dinos");
    }

    public ImageSource? Resolve(string species)
    {
        if (string.IsNullOrWhiteSpace(species)) return null;
        lock (_gate)
        {
            if (_cache.TryGetValue(species, out var cached)) return cached;
            var resolved = ResolveUncached(species);
            _cache[species] = resolved;
            return resolved;
        }
    }

    /// <summary>
    /// Searches in two passes: first only exact matches of the normalized names, then any file
    /// whose name contains the species or is contained in it. Within a pass, extensions are tried
    /// in the order png, jpg, jpeg, webp, and the first hit wins. For example, "T-Rex" normalizes
    /// to "trex", and "trex_alpha.png" becomes "trexalpha", which matches in the second pass.
    /// </summary>
    private ImageSource? ResolveUncached(string species)
    {
        try
        {
            if (!Directory.Exists(_folder)) return null;
            var target = Normalize(species);
            foreach (var exactOnly in new[] { true, false })
            foreach (var pattern in _extensions)
            {
                foreach (var path in Directory.EnumerateFiles(_folder, pattern, SearchOption.TopDirectoryOnly))
                {
                    var candidate = Normalize(Path.GetFileNameWithoutExtension(path));
                    if (!candidate.Equals(target, StringComparison.OrdinalIgnoreCase)
                        && (exactOnly || (!target.Contains(candidate, StringComparison.OrdinalIgnoreCase)
                        && !candidate.Contains(target, StringComparison.OrdinalIgnoreCase)))) continue;
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(path, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit so the file is not held open.
                    // Freeze then makes the bitmap usable from other threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            return null;
        }
        catch
        {
            // Invalid or locked artwork files must not break the overlay.
            return null;
        }
    }

    /// <summary>
    /// Lowercases the name and strips spaces, hyphens, underscores and dots, so "T-Rex" and "t_rex"
    /// compare equal.
    /// </summary>
    private static string Normalize(string value) =>
        value.ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "").Replace(".", "").Trim();
}
