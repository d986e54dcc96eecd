/*
 * Request and stored forms of a good-or-bad rating with a note; ticket number is optional.
 */
using System;

namespace Alvefen.Contracts;

public sealed record SupportAiFeedbackRequestDto(bool Good, string Note);

public sealed record SupportAiFeedbackDto(
    Guid Id,
    int? TicketNumber,
    bool Good,
    string Note,
    string By,
    DateTimeOffset At);
