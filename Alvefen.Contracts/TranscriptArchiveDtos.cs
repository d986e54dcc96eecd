/*
 * Carries a ticket's versioned HTML transcript with its content hash, and an archive request's
 * reason.
 */
namespace Alvefen.Contracts;

public sealed record TicketTranscriptDto(
    string Label,
    int Version,
    DateTimeOffset GeneratedAt,
    string Html,
    string ContentHash);

public sealed record TicketArchiveRequest(string Reason);
