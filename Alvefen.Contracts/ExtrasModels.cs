using System.Collections.Generic;

namespace Alvefen.Contracts
{
    // ------------------------------------------------------------------
    // Extras-Shop (Growth + Fleischhaken) per Server.
    // ------------------------------------------------------------------

    /// <summary>
    /// Verkaufs-Einstellungen fuer Growth + Fleisch eines Servers.
    /// </summary>
    public sealed record ExtrasMirrorUpdateDto(
        string AldaDexServerId,
        GrowthShopMirrorDto Growth,
        CarcassMirrorDto Carcass);

    /// <summary>
    /// Fleischhaken-Verkaufsschicht per Server.
    /// </summary>
    public sealed record CarcassMirrorDto(
        bool Enabled,
        int CooldownSec,          // Wartezeit nach einem Kauf
        int MaxPerDay,            // Spieler-Tageslimit
        double AheadM,
        IReadOnlyList<CarcassOfferMirrorDto> Offers,
        IReadOnlyList<string> Species);
}
