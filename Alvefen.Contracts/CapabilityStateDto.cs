/*
 * Carries a capability's status and reason as two plain strings.
 */
namespace Alvefen.Contracts;

public sealed record CapabilityStateDto(
    string Status,
    string Reason);
