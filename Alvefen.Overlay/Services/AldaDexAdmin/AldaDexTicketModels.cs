/*
 * Immutable records for a ticket queue: a filter query, one page's rows together with a staff
 * list, a page-and-ticket target, and a ticket's messages; ids, numbers and timestamps are all
 * kept as plain strings.
 */
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record TicketQueueQuery(
    string Status,
    bool UrgentOnly,
    string Search);

public sealed record TicketQueueRow(
    string TicketId,
    string Number,
    string Subject,
    string PlayerName,
    string CategoryLabel,
    string AssigneesText,
    string StatusLabel,
    bool Urgent,
    string CreatedAt);

public sealed record TicketQueuePage(
    IReadOnlyList<TicketQueueRow> Rows,
    IReadOnlyList<TicketStaff> Staff);

public sealed record TicketTarget(
    string PageNumber,
    string TicketId);

public sealed record TicketStaff(
    string UserId,
    string Name);

/// <summary>
/// Internal and Hidden are independent flags, and the three File fields hold at most one attachment
/// per message.
/// </summary>
public sealed record TicketMessage(
    string Id,
    string Sender,
    string SenderName,
    bool Internal,
    bool Hidden,
    string Body,
    string FileId,
    string FileName,
    string FileMime,
    string CreatedAt);
