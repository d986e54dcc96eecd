using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Response body for <c>GET /api/skins/presets</c>, carrying the ordered list
/// of <see cref="SkinPresetDto"/>.
/// </summary>
public sealed record SkinPresetsResponseDto(IReadOnlyList<SkinPresetDto> Presets);
