using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Full Growth/Carcass overview as the admin browser will render it: server-driven,
/// readable states and requirement labels, and explicit action availability so the
/// client never has to guess what is allowed.
/// </summary>
public sealed record AdminExtrasOverviewDto(
    bool MirrorAvailable,
    DateTimeOffset? MirrorUpdatedAt,
    bool CanManage,
    bool GrowthLicensed,
    bool CarcassLicensed,
    string CarcassGlobalText,
    IReadOnlyList<string> Species,
    IReadOnlyList<AdminExtrasOfferDto> Offers,
    bool SurchargeEnabled = false);
