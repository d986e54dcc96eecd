namespace Alvefen.Overlay.Preferences;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Performance profiles and the refresh intervals derived from them.
/// </summary>
public static class PerformanceProfiles
{
    /// <summary>
    /// NormalizeProfile compares case-sensitively, so "Quality" falls back to balanced.
    /// </summary>
    public const string Quality = "quality";
    public const string Balanced = "balanced";
    public const string Performance = "performance";
    public const string Custom = "custom";

    public const string Model3D = "3d";
    public const string StaticImage = "image";

    public const string AnimationsFull = "full";
    public const string AnimationsReduced = "reduced";

    public static readonly IReadOnlyList<string> Profiles = [Quality, Balanced, Performance, Custom];

    /// <summary>
    /// List order breaks ties in NormalizeFps: 45 is 15 from both 60 and 30 and becomes 60, and 25
    /// becomes 30.
    /// </summary>
    public static readonly IReadOnlyList<int> FpsOptions = [60, 30, 20, 15];

    /// <summary>
    /// HudLiveInterval and MiniMapLiveInterval speed up only on an exact match with this value; 499
    /// ms is used as is.
    /// </summary>
    public static readonly TimeSpan DefaultOverlayMeInterval = TimeSpan.FromMilliseconds(500);

    public const int DefaultFps = 30;

    /// <summary>Values of a profile; <c>null</c> for custom.</summary>
    public static PerformanceValues? ValuesOf(string profile) => profile switch
    {
        Quality => new PerformanceValues(Model3D, 60, AnimationsFull, false),
        Balanced => new PerformanceValues(Model3D, DefaultFps, AnimationsReduced, false),
        Performance => new PerformanceValues(StaticImage, DefaultFps, AnimationsReduced, true),
        _ => null, // Custom
    };

    /// <summary>Profile matching the values; custom if none does.</summary>
    public static string Detect(PerformanceValues values)
    {
        // Custom is left out because ValuesOf returns null for it. Balanced and Performance differ
        // in render mode, so at most one profile matches.
        foreach (var profile in new[] { Quality, Balanced, Performance })
        {
            var profileValues = ValuesOf(profile)!;
            if (profileValues.RenderMode == values.RenderMode &&
                profileValues.Animations == values.Animations &&
                profileValues.EconomyRefresh == values.EconomyRefresh &&
                // In static image mode the FPS does not matter.
                (values.RenderMode == StaticImage ||
                 profileValues.Dino3DFps == values.Dino3DFps))
                return profile;
        }
        return Custom;
    }

    /// <summary>Unknown profiles fall back to balanced.</summary>
    public static string NormalizeProfile(string? value)
        => Profiles.Contains(value ?? "") ? value! : Balanced;

    /// <summary>
    /// Anything other than exactly "image", including null or other casing, means 3D.
    /// </summary>
    public static string NormalizeRenderMode(string? value)
        => value == StaticImage ? StaticImage : Model3D;

    /// <summary>
    /// Anything other than exactly "full" means reduced.
    /// </summary>
    public static string NormalizeAnimations(string? value)
        => value == AnimationsFull ? AnimationsFull : AnimationsReduced;

    /// <summary>Rounds to the nearest allowed FPS.</summary>
    public static int NormalizeFps(int fps)
        => FpsOptions.Contains(fps) ? fps : FpsOptions.OrderBy(o => Math.Abs(o - fps)).First();

    /// <summary>Refresh interval; longer in economy mode.</summary>
    public static TimeSpan RefreshInterval(bool economy)
        => TimeSpan.FromMilliseconds(economy ? 4000 : 1500);

    /// <summary>In economy mode the interval is at least one second.</summary>
    public static TimeSpan OverlayMeInterval(bool economy, TimeSpan baseInterval)
        => economy && baseInterval < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : baseInterval;

    /// <summary>Faster HUD interval while the default interval is in use.</summary>
    public static TimeSpan HudLiveInterval(bool economy, TimeSpan baseInterval)
        => baseInterval == DefaultOverlayMeInterval
            ? TimeSpan.FromMilliseconds(economy ? 500 : 250)
            : baseInterval;

    /// <summary>Faster mini map interval while the default interval is in use.</summary>
    public static TimeSpan MiniMapLiveInterval(TimeSpan baseInterval)
        => baseInterval == DefaultOverlayMeInterval
            ? TimeSpan.FromMilliseconds(250)
            : baseInterval;

    /// <summary>At least two seconds.</summary>
    public static TimeSpan LiveBackedOverlayMeInterval(TimeSpan baseInterval)
        => baseInterval <= TimeSpan.FromSeconds(2) ? TimeSpan.FromSeconds(2) : baseInterval;

    /// <summary>
    /// Economy doubles the gap: 1000 ms instead of 500 ms.
    /// </summary>
    public static TimeSpan LiveDashboardRenderGap(bool economy)
        => TimeSpan.FromMilliseconds(economy ? 1000 : 500);

    /// <summary>Ten seconds in economy mode, otherwise zero.</summary>
    public static TimeSpan GarageMinAge(bool economy)
        => economy ? TimeSpan.FromSeconds(10) : TimeSpan.Zero;
}
