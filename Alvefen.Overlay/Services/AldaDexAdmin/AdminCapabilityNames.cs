namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Wire-action names the Overlay may send, nothing more. Authority stays server-side — this layer only filters which
/// capabilities the Overlay dares to offer.
/// </summary>
public static class AdminCapabilityNames
{
    /// <summary>AdminCapability → exact wire action name.</summary>
    public static readonly IReadOnlyDictionary<AdminCapability, string> ActionNames =
        new Dictionary<AdminCapability, string>
        {
            [AdminCapability.SetPlayerStats] = "setPlayerStats",
            [AdminCapability.SetNutrition] = "setNutrition",
            [AdminCapability.SetStamina] = "setStamina",
            [AdminCapability.SetPrimeEligible] = "setPrimeEligible",
            [AdminCapability.SetLiveMutations] = "setLiveMutations",
            [AdminCapability.KickPlayer] = "kickPlayer",
            [AdminCapability.SlayPlayer] = "slayPlayer",
            [AdminCapability.AdjustBalance] = "adjustBalance",
            [AdminCapability.SendDirectMessage] = "sendDirectMessage",
            [AdminCapability.WarnPlayer] = "warnPlayer",
            [AdminCapability.RevokeWarning] = "revokeWarning",
            [AdminCapability.BanPlayer] = "banPlayer",
            [AdminCapability.AddPlayerGarageDino] = "addPlayerGarageDino",
            [AdminCapability.SetTicketStatus] = "setTicketStatus",
            [AdminCapability.StaffReply] = "staffReply",
            [AdminCapability.SetWeatherCycleConfig] = "setWeatherCycleConfig",
            [AdminCapability.JumpToWeather] = "jumpToWeather",
            [AdminCapability.SetNightBrightness] = "setNightBrightness",
            [AdminCapability.SetGroupLimits] = "setGroupLimits",
            [AdminCapability.SetDayCycleConfig] = "setDayCycleConfig",
            [AdminCapability.SetPopulationConfig] = "setPopulationConfig",
            [AdminCapability.SetPopulationRestoreBlock] = "setPopulationRestoreBlock",
            [AdminCapability.SetPopulationBoard] = "setPopulationBoard",
            [AdminCapability.SetMixpackConfig] = "setMixpackConfig",
            [AdminCapability.SetMixpackRules] = "setMixpackRules",
            [AdminCapability.CreateAnnouncement] = "createAnnouncement",
            [AdminCapability.UpdateAnnouncement] = "updateAnnouncement",
            [AdminCapability.DeleteAnnouncement] = "deleteAnnouncement",
            [AdminCapability.RequestServerControl] = "requestServerControl",
            [AdminCapability.SetAutoRestartConfig] = "setAutoRestartConfig",
            [AdminCapability.SetAiWipeConfig] = "setAiWipeConfig",
            [AdminCapability.PurgePopulation] = "purgePopulation",
            [AdminCapability.SetChatLogConfig] = "setChatLogConfig",
            [AdminCapability.AddLogsFeed] = "addLogsFeed",
            [AdminCapability.RemoveLogsFeed] = "removeLogsFeed",
            [AdminCapability.SetKillfeedConfig] = "setKillfeedConfig",
            [AdminCapability.SetLiveFeedEnabled] = "setLiveFeedEnabled",
            [AdminCapability.SetTicketPriority] = "setTicketPriority",
            [AdminCapability.EscalateTicket] = "escalateTicket",
            [AdminCapability.AddTicketAssignee] = "addTicketAssignee",
            [AdminCapability.RemoveTicketAssignee] = "removeTicketAssignee",
            [AdminCapability.HideTicketMessage] = "hideTicketMessage",
            [AdminCapability.EditGarageDino] = "editGarageDino",
            [AdminCapability.EditGarageDinoMutations] = "editGarageDinoMutations",
            [AdminCapability.DeletePlayerGarageDino] = "deletePlayerGarageDino",
            [AdminCapability.SendMessages] = "sendMessages",
            [AdminCapability.SetGrowthShop] = "setGrowthShop",
            [AdminCapability.SetCarcassDrop] = "setCarcassDrop",
            [AdminCapability.SetMemberIngameAdmin] = "setMemberIngameAdmin",
            [AdminCapability.AdminTeleport] = "adminTeleport",
        };

    /// <summary>
    /// Action names never offered by the Overlay, regardless of capability or membership.
    /// </summary>
    public static readonly IReadOnlySet<string> NeverWhitelistedActionNames = new HashSet<string>
    {
        "getConfigFiles",
        "requestConfigRead",
        "saveConfigFile",
        "resetServerSettings",
        "deleteServer",
        "wipeCurrency",
        "wipePlayerSkins",
        "teleportToCoords",
    };

    /// <summary>Every Overlay-layer whitelisted wire name.</summary>
    public static readonly IReadOnlySet<string> WhitelistedActionNames =
        ActionNames.Values.ToHashSet();
}
