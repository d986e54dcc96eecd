/*
 * Id and name are required, while category id, color, shape and size are nullable; points form a
 * read-only list.
 */
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record OverlayPoiDto(
    string Id,
    string Name,
    string? CategoryId,
    string? Color,
    string? Shape,
    double? Size,
    IReadOnlyList<OverlayPoiPointDto> Points);
