using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Miroir des limites garage : maximum par defaut, limites par role
/// et identifiant du serveur Discord associe.
/// </summary>
public sealed record MirrorGarageLimitsDto(
    int DefaultMax,
    IReadOnlyList<MirrorGarageRoleLimitDto> RoleLimits,
    string DiscordGuildId,
    GarageServerRulesDto? Rules = null
);

/// <summary>Regles serveur du garage miroir : delais, distances et couts de parking,
/// et les limites de stockage (par joueur, par dino).
/// </summary>
public sealed record GarageServerRulesDto(
    int? ParkDelaySec = null,
    int? ParkMinDistanceM = null,
    int? RestoreMinDistanceM = null,
    int? ParkCost = null,
    int? UnparkCost = null,
    int? MaxStorageDinosPerPlayer = null,
    int? PerDinoStorageLimit = null
);

/// <summary>Mise a jour du miroir des limites garage pour un serveur AldaDex.
/// </summary>
public sealed record GarageLimitsMirrorUpdateDto(
    string AldaDexServerId,
    MirrorGarageLimitsDto Limits);
