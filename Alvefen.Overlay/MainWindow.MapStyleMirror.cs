using System.Text.Json;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class MainWindow
{
    /// <summary>
    /// Reads the server's public AldaDex map style (<c>/p/{slug}/map</c>, the slug of the
    /// server's player website) through the probe and stores it as the map-style mirror
    /// through the API, unless the same style was pushed recently. <paramref name="canRead"/>
    /// false (a denial that also hides the style) skips it.
    /// </summary>
    private async Task PushMapStyleMirrorAsync(
        AldaDexAccessProbe probe,
        OverlayAdminAccessDto context,
        bool canRead,
        CancellationToken ct)
    {
        if (!canRead || App.AlvefenApi is null || string.IsNullOrWhiteSpace(context.AldaDexServerId) || !MayMirrorMapStyle(context)) return;

        try
        {
            var slug = await App.PlayerWebsite.SlugAsync();
            if (!MapStyleParser.IsValidSlug(slug)) return;

            var style = await probe.ReadPublicMapStyleAsync(context.AldaDexServerId, context.ServerId, slug!, ct);
            if (style is null) return;

            var update = new MapStyleMirrorUpdateDto(context.AldaDexServerId, style);
            if (!MapStyleMirrorSync.ShouldPush(context.ServerId, JsonSerializer.Serialize(update), DateTimeOffset.UtcNow)) return;

            // A rejected push forgets the signature, so the next pass may try again.
            var result = await App.AlvefenApi.UpdateMapStyleMirrorAsync(update, CancellationToken.None);
            if (result.Error is not null) MapStyleMirrorSync.Forget(context.ServerId);

            OverlayRuntimeLog.Lifetime(
                "map-style-mirror",
                result.Error is null
                    ? $"stored categories={style.Categories.Count} pois={style.Pois.Count}"
                    : $"rejected code={result.Error.Code}");
        }
        // Cancellation is not a failure and is passed on.
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            OverlayRuntimeLog.Lifetime("map-style-mirror", "failed " + error.GetType().Name);
        }
    }
}
