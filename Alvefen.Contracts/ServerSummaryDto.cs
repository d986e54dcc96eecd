namespace Alvefen.Contracts;

/// <summary>
/// One server the signed-in identity is a member of, with whether it can be used now and, if not,
/// why (<see cref="AvailabilityReason"/> is the server's own text, may be empty).
/// </summary>
public sealed record ServerSummaryDto(
    Guid ServerId,
    string ServerName,
    bool IsUsable,
    ServerAvailabilityState AvailabilityState,
    string? AvailabilityReason = null);
