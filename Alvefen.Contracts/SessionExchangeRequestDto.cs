/*
 * Wraps one Code string in an immutable record with value-based equality.
 */
namespace Alvefen.Contracts;

public sealed record SessionExchangeRequestDto(
    string Code);
