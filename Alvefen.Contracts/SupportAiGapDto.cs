/*
 * A question with its language, optional ticket number and resolution status.
 */
using System;

namespace Alvefen.Contracts;
public sealed record SupportAiGapDto(
    Guid Id,
    int? TicketNumber,
    string Question,
    string Language,
    DateTimeOffset At,
    bool Resolved,
    string ResolvedBy);
