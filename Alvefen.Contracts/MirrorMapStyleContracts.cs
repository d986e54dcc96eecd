using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>Categorie de POI pour le miroir : identifiant, nom et couleur.
/// </summary>
public sealed record MirrorMapCategoryDto(
    string Id,
    string Name,
    string Color
);

/// <summary>Style d'un POI individuel : identifiant, categorie et couleur.
/// </summary>
public sealed record MirrorPoiStyleDto(
    string Id,
    string CategoryId,
    string Color
);

/// <summary>Manifeste de style de carte : liste des categories et liste des POI.
/// </summary>
public sealed record MirrorMapStyleDto(
    IReadOnlyList<MirrorMapCategoryDto> Categories,
    IReadOnlyList<MirrorPoiStyleDto> Pois
);

/// <summary>Mise a jour du miroir de style de carte pour un serveur AldaDex.
/// </summary>
public sealed record MapStyleMirrorUpdateDto(
    string AldaDexServerId,
    MirrorMapStyleDto Style);
