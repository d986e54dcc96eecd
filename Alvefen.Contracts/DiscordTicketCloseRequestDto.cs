/*
 * Immutable record with value equality that carries only the reason text for closing a ticket.
 */
namespace Alvefen.Contracts;

public sealed record DiscordTicketCloseRequestDto(string Reason);
