namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// The admin panel's view of the AldaDex admin session (<see cref="AldaDexAdminSessionHost"/>): access
/// knowledge, capabilities, catalogues, the page reads and the admin actions.
/// </summary>
public interface IAldaDexAdminSessionHost
{
    // ---- access ----
    AldaDexServerAccess? CurrentAccess { get; }
    AldaDexAccessState AccessState { get; }
    event EventHandler? AccessChanged;
    void SetInitialAccess(AldaDexServerAccess access);
    bool AccessAllows(AdminCapability capability);
    Task<(AldaDexAccessState State, AldaDexServerAccess? Access)> RefreshAccessAsync(bool force, CancellationToken ct = default);
    Task<AdminSessionStatus> GetStatusAsync(CancellationToken ct = default);

    // ---- capabilities and diagnostics ----
    IReadOnlyDictionary<AdminCapability, AdminCapabilityState> Capabilities { get; }
    IReadOnlyDictionary<AdminCapability, string> CapabilityReasons { get; }
    bool? LastPlayerPageLoaded { get; }
    int LastScriptsDiscovered { get; }
    int LastScriptsScanned { get; }
    int LastTotalDocumentScripts { get; }
    int LastTotalPerformanceResources { get; }
    int LastTotalCombinedUrls { get; }
    string? CurrentFrontendBuildId { get; }
    IReadOnlyList<AdminPerfSample> RecentPerformance { get; }
    Task RefreshCapabilitiesAsync(string steamId, CancellationToken ct = default);
    Task RefreshTicketCapabilitiesAsync(string ticketId, CancellationToken ct = default);
    Task RefreshServerCapabilitiesAsync(string subPage, CancellationToken ct = default);

    // ---- catalogues ----
    AdminCatalogs? Catalogs { get; }
    AdminCatalogStatus CatalogStatus { get; }
    string? CatalogFailureReason { get; }
    Task<AdminCatalogs?> EnsureCatalogsAsync(string steamId, bool force = false, CancellationToken ct = default);

    // ---- page reads ----
    (T? Value, DateTimeOffset? CachedAt) GetCachedPageState<T>(string pageKey) where T : class;
    void InvalidatePageState(string pageKey);
    Task<(PlayerAdminPageState? State, string? ReadError)> ReadPlayerAdminPageStateAsync(string steamId, CancellationToken ct = default);
    Task<(TicketDetailState? State, string? FailureLabel)> ReadTicketDetailPageStateAsync(string ticketNumber, CancellationToken ct = default);
    Task<(TicketQueuePage? Page, string? ReadError)> ReadTicketQueueAsync(TicketQueueQuery query, CancellationToken ct = default);
    Task<(WeatherPageState? State, string? FailureLabel)> ReadWeatherPageStateAsync(CancellationToken ct = default);
    Task<(GroupLimitsPageState? State, string? FailureLabel)> ReadGroupLimitsPageStateAsync(CancellationToken ct = default);
    Task<(DayCyclePageState? State, string? ReadError)> ReadDayCyclePageStateAsync(CancellationToken ct = default);
    Task<(PopulationPageState? State, string? ReadError)> ReadPopulationPageStateAsync(CancellationToken ct = default);
    Task<(MixpackPageState? State, string? ReadError)> ReadMixpackPageStateAsync(CancellationToken ct = default);
    Task<(MixpackRulesPageState? State, string? ReadError)> ReadMixpackRulesPageStateAsync(CancellationToken ct = default);
    Task<(AnnouncementsPageState? State, string? ReadError)> ReadAnnouncementsPageStateAsync(CancellationToken ct = default);
    Task<(AutoRestartConfig? State, string? ReadError)> ReadAutoRestartPageStateAsync(CancellationToken ct = default);
    Task<(AiWipePageState? State, string? ReadError)> ReadAiWipePageStateAsync(CancellationToken ct = default);
    Task<(LogsConfigPageState? State, string? ReadError)> ReadLogsConfigPageStateAsync(CancellationToken ct = default);
    Task<(LogsPage? Page, string? ReadError)> ReadLogsPageAsync(LogsQuery query, CancellationToken ct = default);
    Task<(KillfeedPageState? State, string? ReadError)> ReadKillfeedPageStateAsync(CancellationToken ct = default);
    Task<(LiveFeedPageState? State, string? ReadError)> ReadLiveFeedPageStateAsync(CancellationToken ct = default);
    Task<(AldaDexStaffPageState? State, string? ReadError)> ReadStaffPageStateAsync(CancellationToken ct = default);
    Task<(MessagesPageState? State, string? ErrorCode)> ReadMessagesPageStateAsync(CancellationToken ct = default);
    Task<(GarageAdminState? State, string? ErrorCode)> ReadGarageAdminStateAsync(string steamId, CancellationToken ct = default);

    // ---- player actions ----
    Task<AdminActionResult> SetPlayerStatsAsync(string steamId, PlayerStatsEdit edit, string reason, double? previousGrowthPercent = null, CancellationToken ct = default);
    Task<AdminActionResult> SetNutritionAsync(string steamId, double? carb, double? protein, double? lipid, string reason, CancellationToken ct = default);
    Task<AdminActionResult> SetStaminaAsync(string steamId, double stamina, double maxStamina, string reason, CancellationToken ct = default);
    Task<AdminActionResult> SetPrimeEligibleAsync(string steamId, bool eligible, bool? previousEligible = null, CancellationToken ct = default);
    Task<AdminActionResult> SetLiveMutationsAsync(string steamId, IReadOnlyList<string> active, IReadOnlyList<string> parent,
        IReadOnlyList<string> elderA, IReadOnlyList<string> elderB, string reason, CancellationToken ct = default);
    Task<AdminActionResult> KickPlayerAsync(string steamId, bool online, string reason, CancellationToken ct = default);
    Task<AdminActionResult> SlayPlayerAsync(string steamId, string reason, CancellationToken ct = default);
    Task<AdminActionResult> AdminTeleportAsync(string steamId, AdminTeleportMode mode, bool online, CancellationToken ct = default);
    Task<AdminActionResult> AdjustBalanceAsync(string steamId, int amountDelta, string reason, CancellationToken ct = default);
    Task<AdminActionResult> SendDirectMessageAsync(string steamId, string message, CancellationToken ct = default);
    Task<AdminActionResult> WarnPlayerAsync(string steamId, string message, CancellationToken ct = default);
    Task<AdminActionResult> RevokeWarningAsync(string steamId, string warningId, CancellationToken ct = default);
    Task<AdminActionResult> BanPlayerAsync(string steamId, string playerName, string reason, int? hours, CancellationToken ct = default);
    Task<AdminActionResult> AddPlayerGarageDinoAsync(string steamId, string species, double growthPercent, string gender,
        IReadOnlyList<string> active, IReadOnlyList<string> parent, IReadOnlyList<string> elderA, IReadOnlyList<string> elderB,
        string elderType, string reason, CancellationToken ct = default);
    Task<AdminActionResult> EditGarageDinoAsync(string steamId, string dinoId, GarageDinoEdit edit, CancellationToken ct = default);
    Task<AdminActionResult> EditGarageDinoMutationsAsync(string steamId, string dinoId, IReadOnlyList<string> active, IReadOnlyList<string> parent,
        IReadOnlyList<string> elderA, IReadOnlyList<string> elderB, string elderType, CancellationToken ct = default);
    Task<AdminActionResult> DeletePlayerGarageDinoAsync(string steamId, string dinoId, string? reason, CancellationToken ct = default);

    // ---- ticket actions ----
    Task<AdminActionResult> SetTicketStatusAsync(TicketTarget ticket, string status, CancellationToken ct = default);
    Task<AdminActionResult> StaffReplyAsync(TicketTarget ticket, string body, bool isInternal, CancellationToken ct = default);
    Task<AdminActionResult> SetTicketPriorityAsync(TicketTarget ticket, string priority, CancellationToken ct = default);
    Task<AdminActionResult> EscalateTicketAsync(TicketTarget ticket, CancellationToken ct = default);
    Task<AdminActionResult> AddTicketAssigneeAsync(TicketTarget ticket, string staffUserId, CancellationToken ct = default);
    Task<AdminActionResult> RemoveTicketAssigneeAsync(TicketTarget ticket, string staffUserId, CancellationToken ct = default);
    Task<AdminActionResult> HideTicketMessageAsync(TicketTarget ticket, string messageId, bool aldaDexSessionIsOwner, CancellationToken ct = default);

    // ---- server actions ----
    Task<AdminActionResult> JumpToWeatherAsync(string preset, int transitionSeconds, CancellationToken ct = default);
    Task<AdminActionResult> SetNightBrightnessAsync(bool enabled, double value, CancellationToken ct = default);
    Task<AdminActionResult> SaveWeatherCycleAsync(bool enabled, bool loop, IReadOnlyList<WeatherStep> steps, CancellationToken ct = default);
    Task<AdminActionResult> ApplyGroupLimitsEditAsync(GroupLimitsPageState? displayed, bool enabled,
        IReadOnlyDictionary<string, GroupLimitsSpeciesRule> rules, CancellationToken ct = default);
    Task<AdminActionResult> SetDayCycleConfigAsync(DayCyclePageState? read, DayCycleConfig edited, CancellationToken ct = default);
    Task<AdminActionResult> SetPopulationConfigAsync(PopulationPageState? read, PopulationConfig edited, CancellationToken ct = default);
    Task<AdminActionResult> SetPopulationRestoreBlockAsync(PopulationPageState? read, PopulationRestoreBlock edited, CancellationToken ct = default);
    Task<AdminActionResult> SetPopulationBoardAsync(PopulationPageState? read, PopulationBoard edited, CancellationToken ct = default);
    Task<AdminActionResult> SetMixpackConfigAsync(MixpackPageState? read, MixpackConfig edited, CancellationToken ct = default);
    Task<AdminActionResult> SetMixpackRulesAsync(MixpackRulesPageState? read, MixpackRulesConfig edited, CancellationToken ct = default);
    Task<AdminActionResult> CreateAnnouncementAsync(AnnouncementDraft draft, CancellationToken ct = default);
    Task<AdminActionResult> UpdateAnnouncementAsync(Announcement read, AnnouncementDraft edited, CancellationToken ct = default);
    Task<AdminActionResult> DeleteAnnouncementAsync(string announcementId, CancellationToken ct = default);
    Task<AdminActionResult> RequestServerControlAsync(string action, CancellationToken ct = default);
    Task<AdminActionResult> SetAutoRestartConfigAsync(AutoRestartConfig? read, AutoRestartConfig edited, CancellationToken ct = default);
    Task<AdminActionResult> SetAiWipeConfigAsync(AiWipePageState? read, AiWipeConfig edited, CancellationToken ct = default);
    Task<AdminActionResult> PurgeAllAsync(string target, CancellationToken ct = default);
    Task<AdminActionResult> SetChatLogConfigAsync(LogsConfigPageState? read, ChatLogConfig edited, CancellationToken ct = default);
    Task<AdminActionResult> AddLogsFeedAsync(string channelId, IReadOnlyList<string> types, bool useEmbed, CancellationToken ct = default);
    Task<AdminActionResult> RemoveLogsFeedAsync(string feedId, CancellationToken ct = default);
    Task<AdminActionResult> SetKillfeedConfigAsync(KillfeedPageState? read, KillfeedConfig edited, CancellationToken ct = default);
    Task<AdminActionResult> SetLiveFeedEnabledAsync(bool enabled, CancellationToken ct = default);
    Task<AdminActionResult> SendMessagesAsync(IReadOnlyList<string> steamIds, string body, CancellationToken ct = default);
    Task<AdminActionResult> SetMemberIngameAdminAsync(string memberId, bool enabled, CancellationToken ct = default);
}
