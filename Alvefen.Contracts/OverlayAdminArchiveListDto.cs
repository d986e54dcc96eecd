using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Archivio admin leggero: NON include lo snapshot della transcript (il volume e' alto e non serve alla lista).
/// </summary>
public sealed record OverlayAdminArchiveListDto(IReadOnlyList<OverlayAdminArchivedTicketDto> Tickets);

/// <summary>Unita' dell'archivio: una voce di Support oppure di Reports, distinta da Kind.</summary>
public sealed record OverlayAdminArchivedTicketDto(
    string Kind,
    Guid Id,
    string Label,
    string Subject,
    string CreatorName,
    string Category,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ClosedAt,
    DateTimeOffset? DeletedAt,
    string DeletedBy,
    string DeleteReason,
    int TranscriptVersions);
