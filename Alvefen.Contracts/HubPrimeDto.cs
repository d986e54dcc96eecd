using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>Hub → DLL: computed prime status for the requested creature (JSON uses PascalCase property names).</summary>
public sealed record HubPrimeDto(
    [property: JsonPropertyName("Species")] string Species,
    [property: JsonPropertyName("Female")] bool? Female,
    [property: JsonPropertyName("Growth")] double? Growth,
    [property: JsonPropertyName("Completed")] double? Completed,
    [property: JsonPropertyName("Total")] double? Total,
    [property: JsonPropertyName("Required")] int? Required,
    [property: JsonPropertyName("Eligible")] bool Eligible,
    [property: JsonPropertyName("Elder")] bool Elder,
    [property: JsonPropertyName("IsPrime")] bool IsPrime,
    [property: JsonPropertyName("Goals")] IReadOnlyList<PrimeGoalRow> Goals,
    [property: JsonPropertyName("Source")] string Source);
