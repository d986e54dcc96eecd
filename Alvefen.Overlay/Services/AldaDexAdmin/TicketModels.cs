using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Audit-log-Eintrag an einem Ticket (DTO). Bewusst von <see cref="TicketMessage"/>
/// getrennt, in einem separaten typsicheren Recordtyp.
/// </summary>
public sealed record TicketAuditEntry(
    string Id,
    string ActorName,
    string Text,
    string CreatedAt);

/// <summary>
/// Detail-State eines Tickets (DTO).
/// <para>
/// <see cref="IsOwner"/> + <see cref="CanManage"/> geben die Rechte des
/// aktuellen Nutzers am Ticket an.
/// </para>
/// <para>
/// Der <see cref="Player"/>-Slot ist optional und darf null sein.
/// </para>
/// </summary>
public sealed record TicketDetailState(
    bool IsOwner,
    bool CanManage,
    string SelfUserId,
    IReadOnlyList<TicketStaff> Staff,
    string TicketId,
    int Number,
    string Status,
    string Priority,
    string CategoryLabel,
    IReadOnlyList<TicketStaff> Assignees,
    string CreatedAt,
    int ReopenedCount,
    IReadOnlyList<TicketMessage> Messages,
    IReadOnlyList<TicketAuditEntry> Audit,
    TicketPlayerContext? Player = null)
{
    /// <summary>
    /// Convenience: liefert ein <see cref="TicketTarget"/>
    /// direkt aus Number+TicketId.
    /// </summary>
    public TicketTarget Target =>
        new(Number.ToString(System.Globalization.CultureInfo.InvariantCulture), TicketId);
}
