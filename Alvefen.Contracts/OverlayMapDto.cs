/*
 * Groups two nullable flags and an optional calibration with read-only lists of POI and category
 * records.
 */
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record OverlayMapDto(
    bool? LiveMapEnabled,
    bool? Allowed,
    OverlayCalibrationDto? Calibration,
    IReadOnlyList<OverlayPoiDto> Pois,
    IReadOnlyList<OverlayCategoryDto> Categories);
