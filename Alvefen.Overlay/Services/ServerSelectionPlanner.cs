using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Reine Startentscheidung über die Liste der eigenen Realitäten — unit-testbar, ohne Netzwerk.
/// </summary>
public sealed record ServerSelectionDecision(
    ServerSelectionDecisionKind Kind,
    Guid? ServerId,
    IReadOnlyList<ServerSummaryDto> Servers);

/// <summary>
/// Every decision carries the full server list, unusable entries included.
/// </summary>
public static class ServerSelectionPlanner
{
    /// <param name="preferredServerId">Zuletzt genutzte Realität.</param>
    /// <param name="presence">Live-Besetzung, falls der Aufrufer sie schon hat; null = unbekannt.</param>
    public static ServerSelectionDecision Decide(
        IReadOnlyList<ServerSummaryDto> servers,
        Guid? preferredServerId,
        IReadOnlyList<ServerPresenceDto>? presence)
    {
        // No servers at all means no membership. That is distinct from having servers that are all
        // unusable, which is reported as Unavailable.
        if (servers.Count == 0)
            return new ServerSelectionDecision(ServerSelectionDecisionKind.NoMembership, null, servers);

        var usable = servers.Where(s => s.IsUsable).ToList();

        // The preferred reality is honoured only while it is still usable. It then wins even when
        // several are usable and presence is unknown.
        if (preferredServerId is { } preferred && usable.Any(s => s.ServerId == preferred))
            return new ServerSelectionDecision(ServerSelectionDecisionKind.AutoSelect, preferred, servers);

        if (usable.Count == 0)
            return new ServerSelectionDecision(ServerSelectionDecisionKind.Unavailable, null, servers);
        // A single usable reality is chosen without consulting presence.
        if (usable.Count == 1)
            return new ServerSelectionDecision(ServerSelectionDecisionKind.AutoSelect, usable[0].ServerId, servers);

        // mehrere Realitäten, keine lokale Präferenz — nur die eindeutige Besetzung wählt
        // automatisch, alles andere wird gefragt
        if (presence is not null)
        {
            // A reality counts as online if any presence entry marks it online; a null IsOnline
            // counts as offline.
            var online = usable
                .Where(s => presence.Any(p => p.ServerId == s.ServerId && p.IsOnline == true))
                .Select(s => s.ServerId)
                .ToList();
            if (online.Count == 1)
                return new ServerSelectionDecision(ServerSelectionDecisionKind.AutoSelect, online[0], servers);
        }

        // This covers unknown presence as well as zero or several online realities.
        return new ServerSelectionDecision(ServerSelectionDecisionKind.RequireSelection, null, servers);
    }

    /// <summary>
    /// Nutzbare Realitäten neben der aktuellen — die Quelle des Wechsel-Kopfes.
    /// </summary>
    public static IReadOnlyList<ServerSummaryDto> UsableAlternatives(
        IReadOnlyList<ServerSummaryDto> servers, Guid? currentServerId)
        => servers.Where(s => s.IsUsable && s.ServerId != currentServerId).ToList();

    /// <summary>Alle nutzbaren Realitäten als Wählbasis.</summary>
    public static IReadOnlyList<ServerSummaryDto> Selectable(IReadOnlyList<ServerSummaryDto> servers)
        => servers.Where(s => s.IsUsable).ToList();
}
