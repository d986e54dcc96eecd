using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>Hub → DLL: live status row for one creature.</summary>
public sealed record HubLiveDinoDto(
    [property: JsonPropertyName("Species")] string Species,
    [property: JsonPropertyName("Growth")] double? Growth,
    [property: JsonPropertyName("HealthPercent")] double? HealthPercent,
    [property: JsonPropertyName("Online")] bool Online,
    [property: JsonPropertyName("Female")] bool? Female);
