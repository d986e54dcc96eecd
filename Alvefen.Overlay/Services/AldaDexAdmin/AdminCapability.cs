namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>One admin action the Overlay can offer; <see cref="AdminCapabilityNames.ActionNames"/> names its wire action.</summary>
public enum AdminCapability
{
    SetPlayerStats,
    SetNutrition,
    SetStamina,
    SetPrimeEligible,
    SetLiveMutations,
    KickPlayer,
    SlayPlayer,
    AdjustBalance,
    SendDirectMessage,
    WarnPlayer,
    RevokeWarning,
    BanPlayer,
    AddPlayerGarageDino,
    SetTicketStatus,
    StaffReply,
    SetWeatherCycleConfig,
    JumpToWeather,
    SetNightBrightness,
    SetGroupLimits,
    SetDayCycleConfig,
    SetPopulationConfig,
    SetPopulationRestoreBlock,
    SetPopulationBoard,
    SetMixpackConfig,
    SetMixpackRules,
    CreateAnnouncement,
    UpdateAnnouncement,
    DeleteAnnouncement,
    RequestServerControl,
    SetAutoRestartConfig,
    SetAiWipeConfig,
    PurgePopulation,
    SetChatLogConfig,
    AddLogsFeed,
    RemoveLogsFeed,
    SetKillfeedConfig,
    SetLiveFeedEnabled,
    SetTicketPriority,
    EscalateTicket,
    AddTicketAssignee,
    RemoveTicketAssignee,
    HideTicketMessage,
    EditGarageDino,
    EditGarageDinoMutations,
    DeletePlayerGarageDino,
    SendMessages,
    SetGrowthShop,
    SetCarcassDrop,
    SetMemberIngameAdmin,
    AdminTeleport,

    // Named by the panel, but without a wire action in AdminCapabilityNames (never verified).
    SetCharacter,
    SetVoiceMaxRange,
    ListVoiceGroups,
}

/// <summary>What the last discovery found for a capability. The default is <see cref="Unavailable"/>.</summary>
public enum AdminCapabilityState
{
    /// <summary>The action name was not found, or its page could not be read.</summary>
    Unavailable,
    Discovered,
    /// <summary>Exactly one plausible action hash resolved.</summary>
    Verified,
    /// <summary>The name was seen but no hash resolved, or the last execution came back unexpected.</summary>
    Broken,
}
