/*
 * Supplies the server workstation's display text by turning fixed property names into Loc.T
 * lookups, and adds two switch methods that translate open-ended server codes. Nothing is stored:
 * every property getter calls Loc.T with a literal key on each read, so callers get whatever Loc.T
 * returns at that moment rather than a value captured earlier. ChatModeLabel and LogTypeLabel
 * match their input exactly and case-sensitively against known codes. On no match, ChatModeLabel
 * returns its input unchanged and LogTypeLabel returns the caller's fallback, so an unrecognized
 * server value still produces visible text.
 */
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

// user-facing copy for the Server workstation (admin overlay only) — one
// `static partial class AdminText` shared by every Admin* partial view.
internal static partial class AdminText
{
    /// <summary>
    /// Because these members sit in a nested class, their names can repeat names on the outer class
    /// without a clash. WeatherCycle here reads Admin_ServerOverview_WeatherCycle, while
    /// AdminText.WeatherCycle reads Admin_Env_WeatherCycle, and inside this class an unqualified
    /// WeatherCycle binds to the nested one. The keys run in contiguous blocks by middle segment:
    /// ServerPage, ServerCommon, ServerOverview, DayCycle, Population, Mixpacking, Announce,
    /// Maintenance, Activity. Example: ChatModeLabel("spatial") gives the
    /// Admin_Activity_ChatModeSpatial text, but ChatModeLabel("Spatial") comes back as "Spatial",
    /// because the switch compares exact strings.
    /// </summary>
    internal static class ServerTexts
    {
        /// <summary>
        /// Admin_ServerPage_ keys: one subtitle per page. The titles for the same seven pages are
        /// the Server* properties on the outer class under Admin_Server_ keys, so a title and its
        /// subtitle live in two different key groups.
        /// </summary>
        public static string OverviewSubtitle { get { return Loc.T("Admin_ServerPage_OverviewSubtitle"); } }
        public static string EnvironmentSubtitle { get { return Loc.T("Admin_ServerPage_EnvironmentSubtitle"); } }
        public static string RulesSubtitle { get { return Loc.T("Admin_ServerPage_RulesSubtitle"); } }
        public static string CommunicationSubtitle { get { return Loc.T("Admin_ServerPage_CommunicationSubtitle"); } }
        public static string MaintenanceSubtitle { get { return Loc.T("Admin_ServerPage_MaintenanceSubtitle"); } }
        public static string ActivitySubtitle { get { return Loc.T("Admin_ServerPage_ActivitySubtitle"); } }
        public static string DiagnosticsSubtitle { get { return Loc.T("Admin_ServerPage_DiagnosticsSubtitle"); } }
        /// <summary>
        /// Loc.T is given only a key, never an argument, so these and all other properties here
        /// return fixed text. Any number shown with the seconds or minutes variants has to be
        /// combined with it by the caller.
        /// </summary>
        public static string UpdatedNow { get { return Loc.T("Admin_ServerCommon_UpdatedNow"); } }
        public static string UpdatedSeconds { get { return Loc.T("Admin_ServerCommon_UpdatedSeconds"); } }
        public static string UpdatedMinutes { get { return Loc.T("Admin_ServerCommon_UpdatedMinutes"); } }
        /// <summary>
        /// Admin_ServerCommon_ keys run from here through SendAsEmbed. It is the only group in this
        /// class whose middle segment names no single page.
        /// </summary>
        public static string LastKnownState { get { return Loc.T("Admin_ServerCommon_LastKnownState"); } }
        public static string AdminSession { get { return Loc.T("Admin_ServerCommon_AdminSession"); } }
        public static string Performance { get { return Loc.T("Admin_ServerCommon_Performance"); } }
        public static string NoMeasurements { get { return Loc.T("Admin_ServerCommon_NoMeasurements"); } }
        /// <summary>
        /// Four separate availability texts. None of these getters inspects session, permission or
        /// link state, so the caller decides which one applies and reads that property.
        /// </summary>
        public static string SessionRequired { get { return Loc.T("Admin_ServerCommon_SessionRequired"); } }
        public static string NoPermission { get { return Loc.T("Admin_ServerCommon_NoPermission"); } }
        public static string NoServerLinked { get { return Loc.T("Admin_ServerCommon_NoServerLinked"); } }
        public static string NotAvailableOnAldaDex { get { return Loc.T("Admin_ServerCommon_NotAvailableOnAldaDex"); } }
        public static string DataUnavailableNow { get { return Loc.T("Admin_ServerCommon_DataUnavailableNow"); } }
        /// <summary>
        /// Same pattern for write access: checking, unavailable, login needed and change
        /// unavailable are distinct keys rather than one text with variants.
        /// </summary>
        public static string WriteAccessChecking { get { return Loc.T("Admin_ServerCommon_WriteAccessChecking"); } }
        public static string ActionUnavailable { get { return Loc.T("Admin_ServerCommon_ActionUnavailable"); } }
        public static string LoginToChange { get { return Loc.T("Admin_ServerCommon_LoginToChange"); } }
        public static string ChangeUnavailable { get { return Loc.T("Admin_ServerCommon_ChangeUnavailable"); } }
        public static string ConfigFilesInWebAdmin { get { return Loc.T("Admin_ServerCommon_ConfigFilesInWebAdmin"); } }
        public static string UnknownChannel { get { return Loc.T("Admin_ServerCommon_UnknownChannel"); } }
        /// <summary>
        /// AddRole and NoRoles sit next to AddSpecies in the shared group, not in Population or
        /// Mixpacking. Look here when a role or species picker's text seems to be missing from
        /// those groups.
        /// </summary>
        public static string AddRole { get { return Loc.T("Admin_ServerCommon_AddRole"); } }
        public static string NoRoles { get { return Loc.T("Admin_ServerCommon_NoRoles"); } }
        public static string AddSpecies { get { return Loc.T("Admin_ServerCommon_AddSpecies"); } }
        public static string Channel { get { return Loc.T("Admin_ServerCommon_Channel"); } }
        public static string ChannelOrThread { get { return Loc.T("Admin_ServerCommon_ChannelOrThread"); } }
        public static string Message { get { return Loc.T("Admin_ServerCommon_Message"); } }
        public static string Create { get { return Loc.T("Admin_ServerCommon_Create"); } }
        public static string SendAsEmbed { get { return Loc.T("Admin_ServerCommon_SendAsEmbed"); } }
        /// <summary>
        /// Admin_ServerOverview_ keys begin here. Several differ only by suffix, such as Frozen and
        /// FrozenAt, or DayNightMinutes and DayNightSpeed. Each suffix is its own key, so choosing
        /// the wording for a state means choosing which property to read.
        /// </summary>
        public static string Standard { get { return Loc.T("Admin_ServerOverview_Standard"); } }
        public static string FixedValue { get { return Loc.T("Admin_ServerOverview_FixedValue"); } }
        public static string CycleWithSteps { get { return Loc.T("Admin_ServerOverview_CycleWithSteps"); } }
        public static string DayNight { get { return Loc.T("Admin_ServerOverview_DayNight"); } }
        public static string MapDefault { get { return Loc.T("Admin_ServerOverview_MapDefault"); } }
        public static string Frozen { get { return Loc.T("Admin_ServerOverview_Frozen"); } }
        public static string FrozenAt { get { return Loc.T("Admin_ServerOverview_FrozenAt"); } }
        public static string DayNightMinutes { get { return Loc.T("Admin_ServerOverview_DayNightMinutes"); } }
        public static string DayNightSpeed { get { return Loc.T("Admin_ServerOverview_DayNightSpeed"); } }
        /// <summary>
        /// Four Active* variants, each under its own key, for the different ways a rule can be
        /// active.
        /// </summary>
        public static string ActiveWithCaps { get { return Loc.T("Admin_ServerOverview_ActiveWithCaps"); } }
        public static string ActiveWithCustom { get { return Loc.T("Admin_ServerOverview_ActiveWithCustom"); } }
        public static string ActiveAllPairs { get { return Loc.T("Admin_ServerOverview_ActiveAllPairs"); } }
        public static string ActiveWithPairs { get { return Loc.T("Admin_ServerOverview_ActiveWithPairs"); } }
        public static string ActiveOfTotal { get { return Loc.T("Admin_ServerOverview_ActiveOfTotal"); } }
        /// <summary>
        /// AutoRestart, AiWipe and CorpseWipe share one EveryMinutes text below rather than each
        /// having its own interval wording.
        /// </summary>
        public static string AutoRestart { get { return Loc.T("Admin_ServerOverview_AutoRestart"); } }
        public static string AiWipe { get { return Loc.T("Admin_ServerOverview_AiWipe"); } }
        public static string CorpseWipe { get { return Loc.T("Admin_ServerOverview_CorpseWipe"); } }
        public static string EveryMinutes { get { return Loc.T("Admin_ServerOverview_EveryMinutes"); } }
        public static string CurrentState { get { return Loc.T("Admin_ServerOverview_CurrentState"); } }
        public static string CurrentStateSubtitle { get { return Loc.T("Admin_ServerOverview_CurrentStateSubtitle"); } }
        public static string WeatherCycle { get { return Loc.T("Admin_ServerOverview_WeatherCycle"); } }
        public static string AlvefenControlled { get { return Loc.T("Admin_ServerOverview_AlvefenControlled"); } }
        public static string Length { get { return Loc.T("Admin_ServerOverview_Length"); } }
        /// <summary>
        /// Admin_DayCycle_ keys. DayCycle repeats its group name, giving Admin_DayCycle_DayCycle;
        /// Population and Mixpacking below do the same. The property name still equals the key's
        /// last segment.
        /// </summary>
        public static string DayCycle { get { return Loc.T("Admin_DayCycle_DayCycle"); } }
        public static string DayCycleSubtitle { get { return Loc.T("Admin_DayCycle_DayCycleSubtitle"); } }
        public static string DayCycleEnabled { get { return Loc.T("Admin_DayCycle_DayCycleEnabled"); } }
        public static string Mode { get { return Loc.T("Admin_DayCycle_Mode"); } }
        /// <summary>
        /// ModeMinutes and ModeSpeed correspond to the DayLength/NightLength and
        /// DaySpeed/NightSpeed pairs that follow.
        /// </summary>
        public static string ModeMinutes { get { return Loc.T("Admin_DayCycle_ModeMinutes"); } }
        public static string ModeSpeed { get { return Loc.T("Admin_DayCycle_ModeSpeed"); } }
        public static string DayLength { get { return Loc.T("Admin_DayCycle_DayLength"); } }
        public static string NightLength { get { return Loc.T("Admin_DayCycle_NightLength"); } }
        public static string DaySpeed { get { return Loc.T("Admin_DayCycle_DaySpeed"); } }
        public static string NightSpeed { get { return Loc.T("Admin_DayCycle_NightSpeed"); } }
        public static string FreezeTime { get { return Loc.T("Admin_DayCycle_FreezeTime"); } }
        public static string FixedTime { get { return Loc.T("Admin_DayCycle_FixedTime"); } }
        /// <summary>
        /// DayCycle has a ReplaceWarning and an Apply key but no ReplaceConfirm, unlike Population,
        /// Mixpacking and MixpackRules below. A confirmation text for this block would need its own
        /// key.
        /// </summary>
        public static string DayCycleReplaceWarning { get { return Loc.T("Admin_DayCycle_DayCycleReplaceWarning"); } }
        public static string ApplyDayCycle { get { return Loc.T("Admin_DayCycle_ApplyDayCycle"); } }
        /// <summary>
        /// Admin_Population_ keys begin here and run through UpdateEvery.
        /// </summary>
        public static string Population { get { return Loc.T("Admin_Population_Population"); } }
        /// <summary>
        /// The name, name+Subtitle, name+Enabled triple recurs for RestoreBlock, Mixpacking,
        /// ScheduledRestarts, ChatLog and Killfeed. WipeSchedule breaks the naming with
        /// WipeEnabled, and MixpackRules with EnforcementEnabled.
        /// </summary>
        public static string PopulationLock { get { return Loc.T("Admin_Population_PopulationLock"); } }
        public static string PopulationLockSubtitle { get { return Loc.T("Admin_Population_PopulationLockSubtitle"); } }
        public static string PopulationLockEnabled { get { return Loc.T("Admin_Population_PopulationLockEnabled"); } }
        public static string AutoThreshold { get { return Loc.T("Admin_Population_AutoThreshold"); } }
        public static string KillEggs { get { return Loc.T("Admin_Population_KillEggs"); } }
        public static string EggWhitelist { get { return Loc.T("Admin_Population_EggWhitelist"); } }
        public static string PerSpeciesRules { get { return Loc.T("Admin_Population_PerSpeciesRules"); } }
        public static string CapMode { get { return Loc.T("Admin_Population_CapMode"); } }
        public static string CapCount { get { return Loc.T("Admin_Population_CapCount"); } }
        public static string CapPercent { get { return Loc.T("Admin_Population_CapPercent"); } }
        public static string Cap { get { return Loc.T("Admin_Population_Cap"); } }
        public static string RuleActive { get { return Loc.T("Admin_Population_RuleActive"); } }
        public static string ExemptRoles { get { return Loc.T("Admin_Population_ExemptRoles"); } }
        /// <summary>
        /// Warning, confirm and apply texts come as a set of three here, as they do for Mixpacking
        /// and MixpackRules.
        /// </summary>
        public static string PopulationReplaceWarning { get { return Loc.T("Admin_Population_PopulationReplaceWarning"); } }
        public static string PopulationReplaceConfirm { get { return Loc.T("Admin_Population_PopulationReplaceConfirm"); } }
        public static string ApplyPopulation { get { return Loc.T("Admin_Population_ApplyPopulation"); } }
        public static string RestoreBlock { get { return Loc.T("Admin_Population_RestoreBlock"); } }
        public static string RestoreBlockSubtitle { get { return Loc.T("Admin_Population_RestoreBlockSubtitle"); } }
        public static string RestoreBlockEnabled { get { return Loc.T("Admin_Population_RestoreBlockEnabled"); } }
        /// <summary>
        /// ExemptSteamIds belongs to the RestoreBlock subgroup even though its name carries no
        /// RestoreBlock prefix.
        /// </summary>
        public static string ExemptSteamIds { get { return Loc.T("Admin_Population_ExemptSteamIds"); } }
        /// <summary>
        /// PopulationBoard keys close the Population group. WebBoard, DiscordBoard and UpdateEvery
        /// carry no board prefix, so find them by key, not by name.
        /// </summary>
        public static string PopulationBoard { get { return Loc.T("Admin_Population_PopulationBoard"); } }
        public static string PopulationBoardSubtitle { get { return Loc.T("Admin_Population_PopulationBoardSubtitle"); } }
        public static string WebBoard { get { return Loc.T("Admin_Population_WebBoard"); } }
        public static string DiscordBoard { get { return Loc.T("Admin_Population_DiscordBoard"); } }
        public static string UpdateEvery { get { return Loc.T("Admin_Population_UpdateEvery"); } }
        /// <summary>
        /// Admin_Mixpacking_ holds two blocks under one prefix: Mixpacking through ApplyMixpacking,
        /// then MixpackRules through ApplyMixpackRules.
        /// </summary>
        public static string Mixpacking { get { return Loc.T("Admin_Mixpacking_Mixpacking"); } }
        public static string MixpackingSubtitle { get { return Loc.T("Admin_Mixpacking_MixpackingSubtitle"); } }
        public static string MixpackingEnabled { get { return Loc.T("Admin_Mixpacking_MixpackingEnabled"); } }
        public static string AllowAllPairs { get { return Loc.T("Admin_Mixpacking_AllowAllPairs"); } }
        public static string MaxGroupSize { get { return Loc.T("Admin_Mixpacking_MaxGroupSize"); } }
        public static string InviteCooldown { get { return Loc.T("Admin_Mixpacking_InviteCooldown"); } }
        public static string MaxRange { get { return Loc.T("Admin_Mixpacking_MaxRange"); } }
        public static string AllowedPairs { get { return Loc.T("Admin_Mixpacking_AllowedPairs"); } }
        public static string Pair { get { return Loc.T("Admin_Mixpacking_Pair"); } }
        /// <summary>
        /// MaxGroup has a separate tooltip key, unlike most labels in this class.
        /// </summary>
        public static string MaxGroup { get { return Loc.T("Admin_Mixpacking_MaxGroup"); } }
        public static string MaxGroupTooltip { get { return Loc.T("Admin_Mixpacking_MaxGroupTooltip"); } }
        public static string NoPairs { get { return Loc.T("Admin_Mixpacking_NoPairs"); } }
        public static string SpeciesA { get { return Loc.T("Admin_Mixpacking_SpeciesA"); } }
        public static string SpeciesB { get { return Loc.T("Admin_Mixpacking_SpeciesB"); } }
        public static string AddPair { get { return Loc.T("Admin_Mixpacking_AddPair"); } }
        /// <summary>
        /// Only the texts for failed pair checks live here. The checks themselves, such as two
        /// different species or a duplicate pair, are done by the caller.
        /// </summary>
        public static string PickTwoDifferent { get { return Loc.T("Admin_Mixpacking_PickTwoDifferent"); } }
        public static string PairExists { get { return Loc.T("Admin_Mixpacking_PairExists"); } }
        public static string MixpackingReplaceWarning { get { return Loc.T("Admin_Mixpacking_MixpackingReplaceWarning"); } }
        public static string MixpackingReplaceConfirm { get { return Loc.T("Admin_Mixpacking_MixpackingReplaceConfirm"); } }
        public static string ApplyMixpacking { get { return Loc.T("Admin_Mixpacking_ApplyMixpacking"); } }
        /// <summary>
        /// MixpackRules begins a second block with its own subtitle and apply texts, while reusing
        /// the Admin_Mixpacking_ prefix.
        /// </summary>
        public static string MixpackRules { get { return Loc.T("Admin_Mixpacking_MixpackRules"); } }
        public static string MixpackRulesSubtitle { get { return Loc.T("Admin_Mixpacking_MixpackRulesSubtitle"); } }
        public static string EnforcementEnabled { get { return Loc.T("Admin_Mixpacking_EnforcementEnabled"); } }
        public static string Detection { get { return Loc.T("Admin_Mixpacking_Detection"); } }
        public static string DistanceCm { get { return Loc.T("Admin_Mixpacking_DistanceCm"); } }
        public static string SpeciesNeeded { get { return Loc.T("Admin_Mixpacking_SpeciesNeeded"); } }
        /// <summary>
        /// MaxGroupOff is separate from MaxGroup above, so the off state of the group limit has its
        /// own wording.
        /// </summary>
        public static string MaxGroupOff { get { return Loc.T("Admin_Mixpacking_MaxGroupOff"); } }
        public static string GraceSeconds { get { return Loc.T("Admin_Mixpacking_GraceSeconds"); } }
        public static string MinGrowthPercent { get { return Loc.T("Admin_Mixpacking_MinGrowthPercent"); } }
        public static string GroupLimitPerSpecies { get { return Loc.T("Admin_Mixpacking_GroupLimitPerSpecies"); } }
        public static string MaxCount { get { return Loc.T("Admin_Mixpacking_MaxCount"); } }
        public static string NoSpeciesLimits { get { return Loc.T("Admin_Mixpacking_NoSpeciesLimits"); } }
        public static string AddLimit { get { return Loc.T("Admin_Mixpacking_AddLimit"); } }
        /// <summary>
        /// LimitExists and SpeciesListNeeded are the rule block's counterparts to PairExists and
        /// PickTwoDifferent, under different keys.
        /// </summary>
        public static string LimitExists { get { return Loc.T("Admin_Mixpacking_LimitExists"); } }
        public static string SpeciesListNeeded { get { return Loc.T("Admin_Mixpacking_SpeciesListNeeded"); } }
        public static string Warnings { get { return Loc.T("Admin_Mixpacking_Warnings"); } }
        public static string WarnSeconds { get { return Loc.T("Admin_Mixpacking_WarnSeconds"); } }
        public static string WarnMessage { get { return Loc.T("Admin_Mixpacking_WarnMessage"); } }
        public static string PunishMessage { get { return Loc.T("Admin_Mixpacking_PunishMessage"); } }
        /// <summary>
        /// Punishment settings: interval, bleed, fighting exemption and percent drain each have
        /// their own key.
        /// </summary>
        public static string Punishment { get { return Loc.T("Admin_Mixpacking_Punishment"); } }
        public static string EverySeconds { get { return Loc.T("Admin_Mixpacking_EverySeconds"); } }
        public static string Bleed { get { return Loc.T("Admin_Mixpacking_Bleed"); } }
        public static string IgnoreWhileFighting { get { return Loc.T("Admin_Mixpacking_IgnoreWhileFighting"); } }
        public static string PercentDrain { get { return Loc.T("Admin_Mixpacking_PercentDrain"); } }
        public static string ExemptSpecies { get { return Loc.T("Admin_Mixpacking_ExemptSpecies"); } }
        public static string Pairs { get { return Loc.T("Admin_Mixpacking_Pairs"); } }
        /// <summary>
        /// PairMode has exactly two option texts, block and allow. A third mode would need a third
        /// key.
        /// </summary>
        public static string PairMode { get { return Loc.T("Admin_Mixpacking_PairMode"); } }
        public static string PairModeBlock { get { return Loc.T("Admin_Mixpacking_PairModeBlock"); } }
        public static string PairModeAllow { get { return Loc.T("Admin_Mixpacking_PairModeAllow"); } }
        /// <summary>
        /// LimitA and LimitB pair with SpeciesA and SpeciesB from the first block.
        /// </summary>
        public static string LimitA { get { return Loc.T("Admin_Mixpacking_LimitA"); } }
        public static string LimitB { get { return Loc.T("Admin_Mixpacking_LimitB"); } }
        public static string MixpackRulesReplaceWarning { get { return Loc.T("Admin_Mixpacking_MixpackRulesReplaceWarning"); } }
        public static string MixpackRulesReplaceConfirm { get { return Loc.T("Admin_Mixpacking_MixpackRulesReplaceConfirm"); } }
        public static string ApplyMixpackRules { get { return Loc.T("Admin_Mixpacking_ApplyMixpackRules"); } }
        /// <summary>
        /// Admin_Announce_ keys. The prefix is Announce, while the first property is Announcements.
        /// </summary>
        public static string Announcements { get { return Loc.T("Admin_Announce_Announcements"); } }
        public static string AnnouncementsSubtitle { get { return Loc.T("Admin_Announce_AnnouncementsSubtitle"); } }
        public static string NewAnnouncement { get { return Loc.T("Admin_Announce_NewAnnouncement"); } }
        public static string EditAnnouncement { get { return Loc.T("Admin_Announce_EditAnnouncement"); } }
        public static string NoAnnouncements { get { return Loc.T("Admin_Announce_NoAnnouncements"); } }
        /// <summary>
        /// Two empty-state hints exist, one with a create hint and one without. The caller picks
        /// between them.
        /// </summary>
        public static string NoAnnouncementsCreateHint { get { return Loc.T("Admin_Announce_NoAnnouncementsCreateHint"); } }
        public static string NoAnnouncementsHint { get { return Loc.T("Admin_Announce_NoAnnouncementsHint"); } }
        public static string TitleMessage { get { return Loc.T("Admin_Announce_TitleMessage"); } }
        public static string Every { get { return Loc.T("Admin_Announce_Every"); } }
        public static string Shown { get { return Loc.T("Admin_Announce_Shown"); } }
        /// <summary>
        /// LastSent and LastSentAt are separate keys, one presumably bare and one for use alongside
        /// a time value. Nothing here adds the time.
        /// </summary>
        public static string LastSent { get { return Loc.T("Admin_Announce_LastSent"); } }
        public static string LastSentAt { get { return Loc.T("Admin_Announce_LastSentAt"); } }
        public static string AnnouncementTitle { get { return Loc.T("Admin_Announce_AnnouncementTitle"); } }
        public static string EverySecondsRange { get { return Loc.T("Admin_Announce_EverySecondsRange"); } }
        public static string ShowForRange { get { return Loc.T("Admin_Announce_ShowForRange"); } }
        public static string AnnouncementAdded { get { return Loc.T("Admin_Announce_AnnouncementAdded"); } }
        public static string AnnouncementRemoved { get { return Loc.T("Admin_Announce_AnnouncementRemoved"); } }
        /// <summary>
        /// Deleting has a title and a confirm text, and AnnouncementRemoved above is its result
        /// text.
        /// </summary>
        public static string DeleteAnnouncementTitle { get { return Loc.T("Admin_Announce_DeleteAnnouncementTitle"); } }
        public static string DeleteAnnouncementConfirm { get { return Loc.T("Admin_Announce_DeleteAnnouncementConfirm"); } }
        /// <summary>
        /// Admin_Maintenance_ keys begin here and run through PurgeRequested.
        /// </summary>
        public static string ServerControl { get { return Loc.T("Admin_Maintenance_ServerControl"); } }
        public static string ServerControlSubtitle { get { return Loc.T("Admin_Maintenance_ServerControlSubtitle"); } }
        public static string Start { get { return Loc.T("Admin_Maintenance_Start"); } }
        public static string Restart { get { return Loc.T("Admin_Maintenance_Restart"); } }
        public static string Stop { get { return Loc.T("Admin_Maintenance_Stop"); } }
        /// <summary>
        /// Start, Restart and Stop each have Title and Confirm keys. Stop alone adds a final
        /// confirm and a final button below, a second step that Start and Restart do not have.
        /// </summary>
        public static string StartTitle { get { return Loc.T("Admin_Maintenance_StartTitle"); } }
        public static string StartConfirm { get { return Loc.T("Admin_Maintenance_StartConfirm"); } }
        public static string RestartTitle { get { return Loc.T("Admin_Maintenance_RestartTitle"); } }
        public static string RestartConfirm { get { return Loc.T("Admin_Maintenance_RestartConfirm"); } }
        public static string StopTitle { get { return Loc.T("Admin_Maintenance_StopTitle"); } }
        public static string StopConfirm { get { return Loc.T("Admin_Maintenance_StopConfirm"); } }
        public static string StopFinalConfirm { get { return Loc.T("Admin_Maintenance_StopFinalConfirm"); } }
        public static string StopFinalButton { get { return Loc.T("Admin_Maintenance_StopFinalButton"); } }
        /// <summary>
        /// One result text serves all three control actions.
        /// </summary>
        public static string ControlRequested { get { return Loc.T("Admin_Maintenance_ControlRequested"); } }
        /// <summary>
        /// ScheduledRestarts follows the name/Subtitle/Enabled triple. TimeZone, WarningLeadTimes
        /// and the message texts after it belong to this block.
        /// </summary>
        public static string ScheduledRestarts { get { return Loc.T("Admin_Maintenance_ScheduledRestarts"); } }
        public static string ScheduledRestartsSubtitle { get { return Loc.T("Admin_Maintenance_ScheduledRestartsSubtitle"); } }
        public static string ScheduledRestartsEnabled { get { return Loc.T("Admin_Maintenance_ScheduledRestartsEnabled"); } }
        public static string RestartTimes { get { return Loc.T("Admin_Maintenance_RestartTimes"); } }
        public static string TimeZone { get { return Loc.T("Admin_Maintenance_TimeZone"); } }
        public static string WarningLeadTimes { get { return Loc.T("Admin_Maintenance_WarningLeadTimes"); } }
        public static string RestartWarningMessage { get { return Loc.T("Admin_Maintenance_RestartWarningMessage"); } }
        public static string RestartAnnouncement { get { return Loc.T("Admin_Maintenance_RestartAnnouncement"); } }
        /// <summary>
        /// RestartReplaceWarning and WipeReplaceWarning have no confirm or apply partners in this
        /// group.
        /// </summary>
        public static string RestartReplaceWarning { get { return Loc.T("Admin_Maintenance_RestartReplaceWarning"); } }
        /// <summary>
        /// The wipe schedule block ends with its own replace warning. WipeTarget offers two target
        /// texts, corpses and all AI.
        /// </summary>
        public static string WipeSchedule { get { return Loc.T("Admin_Maintenance_WipeSchedule"); } }
        public static string WipeScheduleSubtitle { get { return Loc.T("Admin_Maintenance_WipeScheduleSubtitle"); } }
        public static string WipeEnabled { get { return Loc.T("Admin_Maintenance_WipeEnabled"); } }
        public static string IntervalMinutes { get { return Loc.T("Admin_Maintenance_IntervalMinutes"); } }
        public static string WipeTarget { get { return Loc.T("Admin_Maintenance_WipeTarget"); } }
        public static string WipeCorpses { get { return Loc.T("Admin_Maintenance_WipeCorpses"); } }
        public static string WipeAllAi { get { return Loc.T("Admin_Maintenance_WipeAllAi"); } }
        public static string WipeWarningMessage { get { return Loc.T("Admin_Maintenance_WipeWarningMessage"); } }
        public static string WipeAnnouncement { get { return Loc.T("Admin_Maintenance_WipeAnnouncement"); } }
        public static string WipeReplaceWarning { get { return Loc.T("Admin_Maintenance_WipeReplaceWarning"); } }
        /// <summary>
        /// DangerZone: three purge targets, each with its own confirm text. CannotBeUndone, Purge,
        /// PurgeFinalConfirm, PurgeFinalButton and PurgeRequested appear once and are shared by all
        /// three.
        /// </summary>
        public static string DangerZone { get { return Loc.T("Admin_Maintenance_DangerZone"); } }
        public static string DangerZoneSubtitle { get { return Loc.T("Admin_Maintenance_DangerZoneSubtitle"); } }
        public static string PurgeAllAi { get { return Loc.T("Admin_Maintenance_PurgeAllAi"); } }
        public static string PurgeAllCorpses { get { return Loc.T("Admin_Maintenance_PurgeAllCorpses"); } }
        public static string PurgeAllPlants { get { return Loc.T("Admin_Maintenance_PurgeAllPlants"); } }
        public static string PurgeAllAiConfirm { get { return Loc.T("Admin_Maintenance_PurgeAllAiConfirm"); } }
        public static string PurgeAllCorpsesConfirm { get { return Loc.T("Admin_Maintenance_PurgeAllCorpsesConfirm"); } }
        public static string PurgeAllPlantsConfirm { get { return Loc.T("Admin_Maintenance_PurgeAllPlantsConfirm"); } }
        public static string CannotBeUndone { get { return Loc.T("Admin_Maintenance_CannotBeUndone"); } }
        public static string Purge { get { return Loc.T("Admin_Maintenance_Purge"); } }
        public static string PurgeFinalConfirm { get { return Loc.T("Admin_Maintenance_PurgeFinalConfirm"); } }
        public static string PurgeFinalButton { get { return Loc.T("Admin_Maintenance_PurgeFinalButton"); } }
        public static string PurgeRequested { get { return Loc.T("Admin_Maintenance_PurgeRequested"); } }
        /// <summary>
        /// Admin_Activity_ keys begin here. They run through LiveFeedOff and also supply the
        /// chat-mode and log-type labels in the methods below.
        /// </summary>
        public static string Logs { get { return Loc.T("Admin_Activity_Logs"); } }
        public static string ActivityLog { get { return Loc.T("Admin_Activity_ActivityLog"); } }
        public static string ActivityLogSubtitle { get { return Loc.T("Admin_Activity_ActivityLogSubtitle"); } }
        /// <summary>
        /// AllTypes is the unfiltered choice next to the per-type labels that LogTypeLabel returns.
        /// </summary>
        public static string AllTypes { get { return Loc.T("Admin_Activity_AllTypes"); } }
        public static string Type { get { return Loc.T("Admin_Activity_Type"); } }
        public static string SearchSteamIdOrName { get { return Loc.T("Admin_Activity_SearchSteamIdOrName"); } }
        public static string Filter { get { return Loc.T("Admin_Activity_Filter"); } }
        public static string Newest { get { return Loc.T("Admin_Activity_Newest"); } }
        public static string Time { get { return Loc.T("Admin_Activity_Time"); } }
        public static string Entry { get { return Loc.T("Admin_Activity_Entry"); } }
        public static string NoEntries { get { return Loc.T("Admin_Activity_NoEntries"); } }
        public static string NoEntriesHint { get { return Loc.T("Admin_Activity_NoEntriesHint"); } }
        /// <summary>
        /// LoadOlder is the only paging text in this group.
        /// </summary>
        public static string LoadOlder { get { return Loc.T("Admin_Activity_LoadOlder"); } }
        /// <summary>
        /// ChatLog follows the name/Subtitle/Enabled triple.
        /// </summary>
        public static string ChatLog { get { return Loc.T("Admin_Activity_ChatLog"); } }
        public static string ChatLogSubtitle { get { return Loc.T("Admin_Activity_ChatLogSubtitle"); } }
        public static string ChatLogEnabled { get { return Loc.T("Admin_Activity_ChatLogEnabled"); } }
        /// <summary>
        /// Discord feed texts: list, removal (title, confirm, result), adding, and the pickers for
        /// channel and log type.
        /// </summary>
        public static string DiscordFeeds { get { return Loc.T("Admin_Activity_DiscordFeeds"); } }
        public static string DiscordFeedsSubtitle { get { return Loc.T("Admin_Activity_DiscordFeedsSubtitle"); } }
        public static string LogTypes { get { return Loc.T("Admin_Activity_LogTypes"); } }
        public static string Format { get { return Loc.T("Admin_Activity_Format"); } }
        public static string PlainMessage { get { return Loc.T("Admin_Activity_PlainMessage"); } }
        public static string NoFeeds { get { return Loc.T("Admin_Activity_NoFeeds"); } }
        public static string RemoveFeedTitle { get { return Loc.T("Admin_Activity_RemoveFeedTitle"); } }
        public static string RemoveFeedConfirm { get { return Loc.T("Admin_Activity_RemoveFeedConfirm"); } }
        public static string FeedRemoved { get { return Loc.T("Admin_Activity_FeedRemoved"); } }
        public static string FeedAdded { get { return Loc.T("Admin_Activity_FeedAdded"); } }
        public static string ConnectDiscordHint { get { return Loc.T("Admin_Activity_ConnectDiscordHint"); } }
        public static string NewRouting { get { return Loc.T("Admin_Activity_NewRouting"); } }
        public static string PickChannel { get { return Loc.T("Admin_Activity_PickChannel"); } }
        public static string PickLogType { get { return Loc.T("Admin_Activity_PickLogType"); } }
        /// <summary>
        /// Killfeed block, from the triple through KillfeedReplaceWarning.
        /// </summary>
        public static string Killfeed { get { return Loc.T("Admin_Activity_Killfeed"); } }
        public static string KillfeedSubtitle { get { return Loc.T("Admin_Activity_KillfeedSubtitle"); } }
        public static string KillfeedEnabled { get { return Loc.T("Admin_Activity_KillfeedEnabled"); } }
        public static string WebFeed { get { return Loc.T("Admin_Activity_WebFeed"); } }
        /// <summary>
        /// Web feed visibility has three separate texts: without role, hidden identities and
        /// visible-for.
        /// </summary>
        public static string WebFeedWithoutRole { get { return Loc.T("Admin_Activity_WebFeedWithoutRole"); } }
        public static string HideIdentities { get { return Loc.T("Admin_Activity_HideIdentities"); } }
        public static string WebFeedVisibleFor { get { return Loc.T("Admin_Activity_WebFeedVisibleFor"); } }
        public static string NoDiscord { get { return Loc.T("Admin_Activity_NoDiscord"); } }
        public static string MinVictimGrowth { get { return Loc.T("Admin_Activity_MinVictimGrowth"); } }
        public static string DiscordChannel { get { return Loc.T("Admin_Activity_DiscordChannel"); } }
        public static string ExcludedPlayers { get { return Loc.T("Admin_Activity_ExcludedPlayers"); } }
        public static string KillfeedReplaceWarning { get { return Loc.T("Admin_Activity_KillfeedReplaceWarning"); } }
        /// <summary>
        /// LiveFeed has separate on and off keys instead of one text shared with the common On and
        /// Off.
        /// </summary>
        public static string LiveFeed { get { return Loc.T("Admin_Activity_LiveFeed"); } }
        public static string LiveFeedSubtitle { get { return Loc.T("Admin_Activity_LiveFeedSubtitle"); } }
        public static string LiveFeedOn { get { return Loc.T("Admin_Activity_LiveFeedOn"); } }
        public static string LiveFeedOff { get { return Loc.T("Admin_Activity_LiveFeedOff"); } }

        /// <summary>Localized label for a stored chat-log mode ("spatial"/"global"/"admin"),
        /// falling back to the raw value so a new server mode still shows something.</summary>
        public static string ChatModeLabel(string mode) => mode switch
        {
            "spatial" => Loc.T("Admin_Activity_ChatModeSpatial"),
            "global" => Loc.T("Admin_Activity_ChatModeGlobal"),
            "admin" => Loc.T("Admin_Activity_ChatModeAdmin"),
            _ => mode,
        };

        /// <summary>Maps a server log_type value to its translated label; types without
        /// a label fall back to <paramref name="fallback"/>.</summary>
        public static string LogTypeLabel(string value, string fallback) => value switch
        {
            "login" => Loc.T("Admin_Activity_LogTypeLogin"),
            "logout" => Loc.T("Admin_Activity_LogTypeLogout"),
            "gamble_win" => Loc.T("Admin_Activity_LogTypeGambleWin"),
            "coins_given" => Loc.T("Admin_Activity_LogTypeCoinsGiven"),
            "admin_action" => Loc.T("Admin_Activity_LogTypeAdminAction"),
            "panel_action" => Loc.T("Admin_Activity_LogTypePanelAction"),
            "anticheat" => Loc.T("Admin_Activity_LogTypeAnticheat"),
            "garage_store" => Loc.T("Admin_Activity_LogTypeGarageStore"),
            "garage_retrieve" => Loc.T("Admin_Activity_LogTypeGarageRetrieve"),
            "self_slay" => Loc.T("Admin_Activity_LogTypeSelfSlay"),
            "dino_sold" => Loc.T("Admin_Activity_LogTypeDinoSold"),
            "teleport" => Loc.T("Admin_Activity_LogTypeTeleport"),
            "dino_bought" => Loc.T("Admin_Activity_LogTypeDinoBought"),
            "skin_bought" => Loc.T("Admin_Activity_LogTypeSkinBought"),
            "skin_sold" => Loc.T("Admin_Activity_LogTypeSkinSold"),
            "mutation_pick" => Loc.T("Admin_Activity_LogTypeMutationPick"),
            "token_used" => Loc.T("Admin_Activity_LogTypeTokenUsed"),
            "token_spent" => Loc.T("Admin_Activity_LogTypeTokenSpent"),
            "chat_spatial" => Loc.T("Admin_Activity_LogTypeChatSpatial"),
            "chat_global" => Loc.T("Admin_Activity_LogTypeChatGlobal"),
            "chat_admin" => Loc.T("Admin_Activity_LogTypeChatAdmin"),
            _ => fallback,
        };
    }
}
