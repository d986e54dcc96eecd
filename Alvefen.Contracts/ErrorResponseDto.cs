/*
 * Holds an error code and message, plus an optional retry delay and garage details.
 */
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>
/// System.Text.Json leaves RetryAfterSeconds and Garage out of the output when they are null.
/// </summary>
public sealed record ErrorResponseDto(
    string Error,
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? RetryAfterSeconds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    GarageErrorDetailsDto? Garage = null);
