/*
 * Sizing rules for the dashboard dino card: fixed sizes for compact and expanded layouts, an
 * expanded preview sized as a share of the available space within fixed bounds, and a title font
 * that shrinks to fit its width but not below a minimum.
 */
using System;

namespace Alvefen.Overlay.Services;

public static class DashboardDinoLayout
{
    public const double CompactEmptyIcon = 56;
    public const double ExpandedEmptyIcon = 76;
    public const double CompactEmptyGap = 14;
    public const double ExpandedEmptyGap = 20;

    public const double CompactTitle = 21;
    public const double ExpandedTitle = 34;
    public const double CompactEmptyTitle = 18;
    public const double ExpandedEmptyTitle = 24;
    public const double CompactTitleMin = 14;
    public const double ExpandedTitleMin = 18;

    public const double ExpandedPreviewShare = 0.45;
    public const double ExpandedPreviewMin = 260;
    public const double ExpandedPreviewMax = 440;
    public const double ExpandedPreviewHeightShare = 0.50;
    public const double ExpandedHeroChrome = 46;
    public const double ExpandedPreviewHeightMin = 220;
    public const double ExpandedPreviewHeightMax = 300;

    /// <summary>
    /// Non-finite or non-positive widths give the maximum. E.g. 800 gives floor(360)=360; 400 gives
    /// 180, raised to 260.
    /// </summary>
    public static double ExpandedPreviewWidth(double cardInnerWidth)
    {
        if (!double.IsFinite(cardInnerWidth) || cardInnerWidth <= 0)
        {
            return ExpandedPreviewMax;
        }
        return Math.Clamp(
            Math.Floor(cardInnerWidth * ExpandedPreviewShare),
            ExpandedPreviewMin,
            ExpandedPreviewMax);
    }

    /// <summary>
    /// Half the area minus hero chrome, clamped; e.g. 700 gives 350-46=304, capped at 300; 500
    /// gives 204, raised to 220.
    /// </summary>
    public static double ExpandedPreviewHeight(double areaHeight)
    {
        if (!double.IsFinite(areaHeight) || areaHeight <= 0)
        {
            return ExpandedPreviewHeightMax;
        }
        return Math.Clamp(
            Math.Floor(areaHeight * ExpandedPreviewHeightShare) - ExpandedHeroChrome,
            ExpandedPreviewHeightMin,
            ExpandedPreviewHeightMax);
    }

    /// <summary>
    /// Scales the font in proportion to the overflow, rounded down to half points; e.g. nominal 34,
    /// available 200, width 300 gives 22.67, then 22.5, kept above minimum 18.
    /// </summary>
    public static double TitleFontSize(
        double nominal,
        double minimum,
        double available,
        double widthAtNominal)
    {
        if (!double.IsFinite(available) || available <= 0
            || !double.IsFinite(widthAtNominal) || widthAtNominal <= available)
        {
            return nominal;
        }

        var fitted = nominal * available / widthAtNominal;
        return Math.Max(minimum, Math.Floor(fitted * 2) / 2);
    }
}
