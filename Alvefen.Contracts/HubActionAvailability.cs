using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>Hub → DLL: whether a guild action is allowed, with a code and message.</summary>
public sealed record HubActionAvailability(
    [property: JsonPropertyName("Allowed")] bool Allowed,
    [property: JsonPropertyName("Code")] string Code,
    [property: JsonPropertyName("Message")] string Message);
