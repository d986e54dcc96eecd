/*
 * Immutable record pairing a state string with a timestamp.
 */
namespace Alvefen.Contracts;

public sealed record ShopOrderTimelineEntryDto(DateTimeOffset At, string State);
