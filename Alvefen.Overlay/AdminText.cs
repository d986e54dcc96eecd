/*
 * Holds the admin overlay's display text and the small translations between server values and that
 * text. Most members are getters that call Loc.T with a literal key on every read; two constants
 * bypass Loc.T. The methods turn stored values into labels: ticket statuses and priorities,
 * genders, elder types, weather presets and API error codes. Free-form input is first normalized
 * to lowercase letters only, and on no match the methods return the input, a reworded input, a
 * dash, null or a caller-given fallback. ApiError picks between an error's own message and a
 * mapped text, based on Loc.Language and the code's prefix.
 */
using System.Collections.Generic;
using System.Linq;
using Alvefen.Overlay.Services;

namespace Alvefen.Overlay;

// user-facing copy for the AldaDex workstation (page B, admin overlay only).
// Every UI string comes from here; the server still returns only codes.
internal static partial class AdminText
{
    /// <summary>
    /// Compile-time constants, not Loc.T lookups, so their text is the same in every language.
    /// </summary>
    public const string Product = "ALVEFEN ADMIN";
    public const string SessionUnknown = "AldaDex";

    /// <summary>
    /// Admin_Shell_ keys run from here through SearchPlaceholder. Each getter reads Admin_Shell_
    /// plus the property name and caches nothing, so two reads can differ if Loc.T's answer changes
    /// between them.
    /// </summary>
    public static string NavPlayers { get { return Loc.T("Admin_Shell_NavPlayers"); } }
    public static string NavGarage { get { return Loc.T("Admin_Shell_NavGarage"); } }
    public static string NavWallet { get { return Loc.T("Admin_Shell_NavWallet"); } }
    public static string NavSupport { get { return Loc.T("Admin_Shell_NavSupport"); } }
    public static string NavServer { get { return Loc.T("Admin_Shell_NavServer"); } }
    public static string NavWebAdmin { get { return Loc.T("Admin_Shell_NavWebAdmin"); } }
    public static string NavTeam { get { return Loc.T("Admin_Shell_NavTeam"); } }
    public static string NavShop { get { return Loc.T("Admin_Shell_NavShop"); } }
    public static string NavRoles { get { return Loc.T("Admin_Shell_NavRoles"); } }
    /// <summary>
    /// Refresh has three texts: the label, its tooltip and a wait text, each under its own key.
    /// </summary>
    public static string Refresh { get { return Loc.T("Admin_Shell_Refresh"); } }
    public static string RefreshTooltip { get { return Loc.T("Admin_Shell_RefreshTooltip"); } }
    public static string RefreshWait { get { return Loc.T("Admin_Shell_RefreshWait"); } }
    public static string Close { get { return Loc.T("Admin_Shell_Close"); } }
    /// <summary>
    /// The AdminHotkey* run is contiguous. Their property names keep the AdminHotkey prefix, unlike
    /// most groups here, where only the key carries the group.
    /// </summary>
    public static string AdminHotkeyTooltip { get { return Loc.T("Admin_Shell_AdminHotkeyTooltip"); } }
    public static string AdminHotkeyTitle { get { return Loc.T("Admin_Shell_AdminHotkeyTitle"); } }
    public static string AdminHotkeyIntro { get { return Loc.T("Admin_Shell_AdminHotkeyIntro"); } }
    public static string AdminHotkeyCurrent { get { return Loc.T("Admin_Shell_AdminHotkeyCurrent"); } }
    public static string AdminHotkeyActive { get { return Loc.T("Admin_Shell_AdminHotkeyActive"); } }
    public static string AdminHotkeyCapture { get { return Loc.T("Admin_Shell_AdminHotkeyCapture"); } }
    public static string AdminHotkeyCapturing { get { return Loc.T("Admin_Shell_AdminHotkeyCapturing"); } }
    public static string AdminHotkeyReset { get { return Loc.T("Admin_Shell_AdminHotkeyReset"); } }
    public static string AdminHotkeySaved { get { return Loc.T("Admin_Shell_AdminHotkeySaved"); } }
    public static string AdminHotkeyFallback { get { return Loc.T("Admin_Shell_AdminHotkeyFallback"); } }
    public static string AdminHotkeyHint { get { return Loc.T("Admin_Shell_AdminHotkeyHint"); } }
    /// <summary>
    /// ReadOnlySuffix is returned alone. Joining it to a session or role text is up to the caller.
    /// </summary>
    public static string SessionConnected { get { return Loc.T("Admin_Shell_SessionConnected"); } }
    public static string ReadOnlySuffix { get { return Loc.T("Admin_Shell_ReadOnlySuffix"); } }
    /// <summary>
    /// Loading, Refreshing, NotLoaded and LoadingShort are four distinct states or lengths, each
    /// under its own key.
    /// </summary>
    public static string Loading { get { return Loc.T("Admin_Shell_Loading"); } }
    public static string Refreshing { get { return Loc.T("Admin_Shell_Refreshing"); } }
    public static string NotLoaded { get { return Loc.T("Admin_Shell_NotLoaded"); } }
    public static string LoadingShort { get { return Loc.T("Admin_Shell_LoadingShort"); } }
    /// <summary>
    /// Generic verbs and states used across pages. Some have same-named counterparts in the nested
    /// ServerTexts class under other keys, so check which class a caller reads.
    /// </summary>
    public static string Retry { get { return Loc.T("Admin_Shell_Retry"); } }
    public static string OpenWebAdmin { get { return Loc.T("Admin_Shell_OpenWebAdmin"); } }
    public static string Details { get { return Loc.T("Admin_Shell_Details"); } }
    public static string Cancel { get { return Loc.T("Admin_Shell_Cancel"); } }
    public static string None { get { return Loc.T("Admin_Shell_None"); } }
    public static string Never { get { return Loc.T("Admin_Shell_Never"); } }
    public static string On { get { return Loc.T("Admin_Shell_On"); } }
    public static string Off { get { return Loc.T("Admin_Shell_Off"); } }
    // "Yes"/"No" defined with the Access section below
    public static string Active { get { return Loc.T("Admin_Shell_Active"); } }
    /// <summary>
    /// Inactive pairs with Active, whose getter sits just above under Admin_Shell_Active.
    /// </summary>
    public static string Inactive { get { return Loc.T("Admin_Shell_Inactive"); } }
    public static string Remove { get { return Loc.T("Admin_Shell_Remove"); } }
    public static string Save { get { return Loc.T("Admin_Shell_Save"); } }
    public static string Apply { get { return Loc.T("Admin_Shell_Apply"); } }
    public static string Delete { get { return Loc.T("Admin_Shell_Delete"); } }
    public static string Add { get { return Loc.T("Admin_Shell_Add"); } }
    public static string Send { get { return Loc.T("Admin_Shell_Send"); } }
    public static string ChooseOption { get { return Loc.T("Admin_Shell_ChooseOption"); } }
    public static string SearchPlaceholder { get { return Loc.T("Admin_Shell_SearchPlaceholder"); } }
    /// <summary>
    /// The key prefix switches to Admin_Player_ here while the property names gain no prefix, so
    /// the group shows only in the key string. It runs through InvalidCoordinates.
    /// </summary>
    public static string PlayerSearchHint { get { return Loc.T("Admin_Player_PlayerSearchHint"); } }
    public static string PlayerCount { get { return Loc.T("Admin_Player_PlayerCount"); } }
    public static string NoPlayersFound { get { return Loc.T("Admin_Player_NoPlayersFound"); } }
    public static string NoPlayersReported { get { return Loc.T("Admin_Player_NoPlayersReported"); } }
    public static string SelectPlayer { get { return Loc.T("Admin_Player_SelectPlayer"); } }
    public static string SelectPlayerHint { get { return Loc.T("Admin_Player_SelectPlayerHint"); } }
    public static string Identity { get { return Loc.T("Admin_Player_Identity"); } }
    public static string Vitals { get { return Loc.T("Admin_Player_Vitals"); } }
    public static string Online { get { return Loc.T("Admin_Player_Online"); } }
    public static string Offline { get { return Loc.T("Admin_Player_Offline"); } }
    public static string Health { get { return Loc.T("Admin_Player_Health"); } }
    public static string Hunger { get { return Loc.T("Admin_Player_Hunger"); } }
    public static string Thirst { get { return Loc.T("Admin_Player_Thirst"); } }
    public static string Growth { get { return Loc.T("Admin_Player_Growth"); } }
    public static string GrowthPercent { get { return Loc.T("Admin_Player_GrowthPercent"); } }
    public static string Stamina { get { return Loc.T("Admin_Player_Stamina"); } }
    public static string Species { get { return Loc.T("Admin_Player_Species"); } }
    public static string Gender { get { return Loc.T("Admin_Player_Gender"); } }
    /// <summary>
    /// DataUnavailable reads Admin_Player_DataUnavailable, a different key from
    /// ServerTexts.DataUnavailableNow.
    /// </summary>
    public static string DataUnavailable { get { return Loc.T("Admin_Player_DataUnavailable"); } }
    public static string UnknownError { get { return Loc.T("Admin_Player_UnknownError"); } }
    /// <summary>
    /// Six section headings for the player view, each a separate key.
    /// </summary>
    public static string SectionCharacter { get { return Loc.T("Admin_Player_SectionCharacter"); } }
    public static string SectionSupply { get { return Loc.T("Admin_Player_SectionSupply"); } }
    public static string SectionMutations { get { return Loc.T("Admin_Player_SectionMutations"); } }
    public static string SectionAdminActions { get { return Loc.T("Admin_Player_SectionAdminActions"); } }
    public static string SectionModeration { get { return Loc.T("Admin_Player_SectionModeration"); } }
    public static string SectionMessages { get { return Loc.T("Admin_Player_SectionMessages"); } }
    public static string CapabilitiesChecking { get { return Loc.T("Admin_Player_CapabilitiesChecking"); } }
    public static string PrimeEligible { get { return Loc.T("Admin_Player_PrimeEligible"); } }
    /// <summary>
    /// ApplyStats, ApplyStamina, ApplyNutrition, ApplyGrowth and ApplyVitals are separate button
    /// texts, one per block.
    /// </summary>
    public static string ApplyStats { get { return Loc.T("Admin_Player_ApplyStats"); } }
    public static string StaminaCurrent { get { return Loc.T("Admin_Player_StaminaCurrent"); } }
    public static string StaminaMax { get { return Loc.T("Admin_Player_StaminaMax"); } }
    public static string StaminaUnavailable { get { return Loc.T("Admin_Player_StaminaUnavailable"); } }
    public static string StaminaNew { get { return Loc.T("Admin_Player_StaminaNew"); } }
    public static string StaminaMaxNew { get { return Loc.T("Admin_Player_StaminaMaxNew"); } }
    public static string StaminaPercentHint { get { return Loc.T("Admin_Player_StaminaPercentHint"); } }
    public static string SupplyLoading { get { return Loc.T("Admin_Player_SupplyLoading"); } }
    /// <summary>
    /// Three nutrition notices: only filled fields, unavailable, and only changed fields. The rules
    /// they describe are enforced by the caller, not here.
    /// </summary>
    public static string NutritionOnlyFilled { get { return Loc.T("Admin_Player_NutritionOnlyFilled"); } }
    public static string NutritionUnavailable { get { return Loc.T("Admin_Player_NutritionUnavailable"); } }
    public static string NutritionOnlyChanged { get { return Loc.T("Admin_Player_NutritionOnlyChanged"); } }
    public static string Nutrition { get { return Loc.T("Admin_Player_Nutrition"); } }
    public static string Carbs { get { return Loc.T("Admin_Player_Carbs"); } }
    public static string Protein { get { return Loc.T("Admin_Player_Protein"); } }
    public static string Lipids { get { return Loc.T("Admin_Player_Lipids"); } }
    public static string ApplyStamina { get { return Loc.T("Admin_Player_ApplyStamina"); } }
    public static string ApplyNutrition { get { return Loc.T("Admin_Player_ApplyNutrition"); } }
    /// <summary>
    /// Singular InvalidValue and plural InvalidValues are separate keys. The caller chooses by
    /// count.
    /// </summary>
    public static string NothingToApply { get { return Loc.T("Admin_Player_NothingToApply"); } }
    public static string InvalidValue { get { return Loc.T("Admin_Player_InvalidValue"); } }
    public static string InvalidValues { get { return Loc.T("Admin_Player_InvalidValues"); } }
    public static string StatsApplied { get { return Loc.T("Admin_Player_StatsApplied"); } }
    public static string GrowthBlock { get { return Loc.T("Admin_Player_GrowthBlock"); } }
    public static string GrowthCurrent { get { return Loc.T("Admin_Player_GrowthCurrent"); } }
    public static string GrowthTarget { get { return Loc.T("Admin_Player_GrowthTarget"); } }
    public static string GrowthRangeHint { get { return Loc.T("Admin_Player_GrowthRangeHint"); } }
    public static string GrowthPreset { get { return Loc.T("Admin_Player_GrowthPreset"); } }
    public static string ApplyGrowth { get { return Loc.T("Admin_Player_ApplyGrowth"); } }
    /// <summary>
    /// Growth jump confirmation has a title and a text, and the confirm button text is not in this
    /// group.
    /// </summary>
    public static string GrowthJumpConfirmTitle { get { return Loc.T("Admin_Player_GrowthJumpConfirmTitle"); } }
    public static string GrowthJumpConfirmText { get { return Loc.T("Admin_Player_GrowthJumpConfirmText"); } }
    public static string GrowthOnlyHint { get { return Loc.T("Admin_Player_GrowthOnlyHint"); } }
    public static string GrowthWaiting { get { return Loc.T("Admin_Player_GrowthWaiting"); } }
    public static string GrowthStabilized { get { return Loc.T("Admin_Player_GrowthStabilized"); } }
    /// <summary>
    /// GrowthPartial has a general text plus five reason-specific variants (maxima pending,
    /// rejected, verify failed, no plan, dino changed), so each outcome can carry its own wording.
    /// </summary>
    public static string GrowthPartial { get { return Loc.T("Admin_Player_GrowthPartial"); } }
    public static string GrowthShrinkWarning { get { return Loc.T("Admin_Player_GrowthShrinkWarning"); } }
    public static string GrowthPartialMaximaPending { get { return Loc.T("Admin_Player_GrowthPartialMaximaPending"); } }
    public static string GrowthPartialRejected { get { return Loc.T("Admin_Player_GrowthPartialRejected"); } }
    public static string GrowthPartialVerifyFailed { get { return Loc.T("Admin_Player_GrowthPartialVerifyFailed"); } }
    public static string GrowthPartialNoPlan { get { return Loc.T("Admin_Player_GrowthPartialNoPlan"); } }
    public static string GrowthPartialDinoChanged { get { return Loc.T("Admin_Player_GrowthPartialDinoChanged"); } }
    /// <summary>
    /// VitalsAlign has a not-ready variant under its own key.
    /// </summary>
    public static string VitalsAlign { get { return Loc.T("Admin_Player_VitalsAlign"); } }
    public static string VitalsAlignNotReady { get { return Loc.T("Admin_Player_VitalsAlignNotReady"); } }
    public static string VitalsBlock { get { return Loc.T("Admin_Player_VitalsBlock"); } }
    public static string ApplyVitals { get { return Loc.T("Admin_Player_ApplyVitals"); } }
    public static string VitalsApplied { get { return Loc.T("Admin_Player_VitalsApplied"); } }
    public static string VitalsOnlyChanged { get { return Loc.T("Admin_Player_VitalsOnlyChanged"); } }
    public static string NothingChanged { get { return Loc.T("Admin_Player_NothingChanged"); } }
    /// <summary>
    /// Range and sign messages for vital inputs. The limits they name are checked by the caller.
    /// </summary>
    public static string VitalPercentRange { get { return Loc.T("Admin_Player_VitalPercentRange"); } }
    public static string VitalPercentUnavailable { get { return Loc.T("Admin_Player_VitalPercentUnavailable"); } }
    public static string HealthMustBePositive { get { return Loc.T("Admin_Player_HealthMustBePositive"); } }
    public static string ValueNotNegative { get { return Loc.T("Admin_Player_ValueNotNegative"); } }
    public static string ValueAboveMax { get { return Loc.T("Admin_Player_ValueAboveMax"); } }
    /// <summary>
    /// Zero-value confirmation, whose proceed button is SendAnyway, two entries below.
    /// </summary>
    public static string VitalsZeroConfirmTitle { get { return Loc.T("Admin_Player_VitalsZeroConfirmTitle"); } }
    public static string VitalsZeroConfirmText { get { return Loc.T("Admin_Player_VitalsZeroConfirmText"); } }
    public static string SendAnyway { get { return Loc.T("Admin_Player_SendAnyway"); } }
    /// <summary>
    /// DinoChanged here is a separate key from GrowthPartialDinoChanged above.
    /// </summary>
    public static string WriteInProgress { get { return Loc.T("Admin_Player_WriteInProgress"); } }
    public static string DinoChanged { get { return Loc.T("Admin_Player_DinoChanged"); } }
    /// <summary>
    /// Prime block texts, including grant and revoke labels and their result texts.
    /// </summary>
    public static string PrimeBlock { get { return Loc.T("Admin_Player_PrimeBlock"); } }
    public static string PrimeElder { get { return Loc.T("Admin_Player_PrimeElder"); } }
    public static string PrimeProgress { get { return Loc.T("Admin_Player_PrimeProgress"); } }
    public static string PrimeQuests { get { return Loc.T("Admin_Player_PrimeQuests"); } }
    public static string PrimeGrant { get { return Loc.T("Admin_Player_PrimeGrant"); } }
    public static string PrimeRevoke { get { return Loc.T("Admin_Player_PrimeRevoke"); } }
    public static string PrimeGranted { get { return Loc.T("Admin_Player_PrimeGranted"); } }
    public static string PrimeRevoked { get { return Loc.T("Admin_Player_PrimeRevoked"); } }
    public static string PrimeNotYetVisible { get { return Loc.T("Admin_Player_PrimeNotYetVisible"); } }
    public static string PrimeNoCharacter { get { return Loc.T("Admin_Player_PrimeNoCharacter"); } }
    public static string PrimeTasksHint { get { return Loc.T("Admin_Player_PrimeTasksHint"); } }
    public static string ErrorAldaDexText { get { return Loc.T("Admin_Player_ErrorAldaDexText"); } }
    public static string StaminaApplied { get { return Loc.T("Admin_Player_StaminaApplied"); } }
    public static string NutritionApplied { get { return Loc.T("Admin_Player_NutritionApplied"); } }
    /// <summary>
    /// Reason and ReasonOptional are separate keys, so a required and an optional reason field can
    /// read differently.
    /// </summary>
    public static string Reason { get { return Loc.T("Admin_Player_Reason"); } }
    public static string ReasonOptional { get { return Loc.T("Admin_Player_ReasonOptional"); } }
    /// <summary>
    /// Kick and Slay each have their own texts. Slay has a title, text and button for its
    /// confirmation.
    /// </summary>
    public static string Kick { get { return Loc.T("Admin_Player_Kick"); } }
    public static string KickTooltip { get { return Loc.T("Admin_Player_KickTooltip"); } }
    public static string PlayerOffline { get { return Loc.T("Admin_Player_PlayerOffline"); } }
    public static string SlayDino { get { return Loc.T("Admin_Player_SlayDino"); } }
    public static string SlayConfirmTitle { get { return Loc.T("Admin_Player_SlayConfirmTitle"); } }
    public static string SlayConfirmText { get { return Loc.T("Admin_Player_SlayConfirmText"); } }
    public static string SlayConfirmButton { get { return Loc.T("Admin_Player_SlayConfirmButton"); } }
    /// <summary>
    /// Ban texts here use Admin_Player_ keys, while BanConfirmPermanent and BanConfirmHours live
    /// further down under Admin_Common_ keys.
    /// </summary>
    public static string BanHours { get { return Loc.T("Admin_Player_BanHours"); } }
    public static string Ban { get { return Loc.T("Admin_Player_Ban"); } }
    public static string BanConfirmTitle { get { return Loc.T("Admin_Player_BanConfirmTitle"); } }
    public static string BanApplied { get { return Loc.T("Admin_Player_BanApplied"); } }
    /// <summary>
    /// Direct message and warning each have a field label, a send button and a sent text. Revoking
    /// a warning needs an id, and WarningIdRequired is that message.
    /// </summary>
    public static string DirectMessage { get { return Loc.T("Admin_Player_DirectMessage"); } }
    public static string WarningMessage { get { return Loc.T("Admin_Player_WarningMessage"); } }
    public static string SendMessage { get { return Loc.T("Admin_Player_SendMessage"); } }
    public static string SendWarning { get { return Loc.T("Admin_Player_SendWarning"); } }
    public static string MessageEmpty { get { return Loc.T("Admin_Player_MessageEmpty"); } }
    public static string MessageSent { get { return Loc.T("Admin_Player_MessageSent"); } }
    public static string WarningSent { get { return Loc.T("Admin_Player_WarningSent"); } }
    public static string RevokeWarningId { get { return Loc.T("Admin_Player_RevokeWarningId"); } }
    public static string RevokeWarning { get { return Loc.T("Admin_Player_RevokeWarning"); } }
    public static string WarningIdRequired { get { return Loc.T("Admin_Player_WarningIdRequired"); } }
    public static string WarningRevoked { get { return Loc.T("Admin_Player_WarningRevoked"); } }
    public static string InvalidCoordinates { get { return Loc.T("Admin_Player_InvalidCoordinates"); } }
    /// <summary>
    /// Admin_Mutation_ keys: group headings (active, parent and two elder groups), then slot, empty
    /// and availability texts.
    /// </summary>
    public static string MutationGroupActive { get { return Loc.T("Admin_Mutation_MutationGroupActive"); } }
    public static string MutationGroupParent { get { return Loc.T("Admin_Mutation_MutationGroupParent"); } }
    public static string MutationGroupElderA { get { return Loc.T("Admin_Mutation_MutationGroupElderA"); } }
    public static string MutationGroupElderB { get { return Loc.T("Admin_Mutation_MutationGroupElderB"); } }
    public static string MutationSlot { get { return Loc.T("Admin_Mutation_MutationSlot"); } }
    public static string MutationNone { get { return Loc.T("Admin_Mutation_MutationNone"); } }
    public static string MutationsCatalogUnavailable { get { return Loc.T("Admin_Mutation_MutationsCatalogUnavailable"); } }
    public static string MutationsCurrentLoading { get { return Loc.T("Admin_Mutation_MutationsCurrentLoading"); } }
    public static string MutationsOnlyOnline { get { return Loc.T("Admin_Mutation_MutationsOnlyOnline"); } }
    public static string MutationsNotOffered { get { return Loc.T("Admin_Mutation_MutationsNotOffered"); } }
    public static string MutationsCurrentUnknown { get { return Loc.T("Admin_Mutation_MutationsCurrentUnknown"); } }
    public static string MutationsReplaceAll { get { return Loc.T("Admin_Mutation_MutationsReplaceAll"); } }
    public static string MutationsReplaceHint { get { return Loc.T("Admin_Mutation_MutationsReplaceHint"); } }
    public static string MutationsStageHint { get { return Loc.T("Admin_Mutation_MutationsStageHint"); } }
    public static string MutationsApply { get { return Loc.T("Admin_Mutation_MutationsApply"); } }
    /// <summary>
    /// The confirmation has a normal text and a separate text for when the current mutations are
    /// unknown. One button text serves both.
    /// </summary>
    public static string MutationsConfirmTitle { get { return Loc.T("Admin_Mutation_MutationsConfirmTitle"); } }
    public static string MutationsConfirmText { get { return Loc.T("Admin_Mutation_MutationsConfirmText"); } }
    public static string MutationsConfirmUnknownText { get { return Loc.T("Admin_Mutation_MutationsConfirmUnknownText"); } }
    public static string MutationsConfirmButton { get { return Loc.T("Admin_Mutation_MutationsConfirmButton"); } }
    public static string MutationsApplied { get { return Loc.T("Admin_Mutation_MutationsApplied"); } }
    public static string MutationsLoading { get { return Loc.T("Admin_Mutation_MutationsLoading"); } }
    /// <summary>
    /// Group maximum and overflow texts. The limit itself is not known here.
    /// </summary>
    public static string MutationGroupMax { get { return Loc.T("Admin_Mutation_MutationGroupMax"); } }
    public static string MutationsGroupOverflow { get { return Loc.T("Admin_Mutation_MutationsGroupOverflow"); } }
    /// <summary>
    /// Admin_Garage_ keys also hold the wallet balance texts (Balance through BalanceApplied).
    /// Wallet history texts are later under Admin_Common_.
    /// </summary>
    public static string GarageTitle { get { return Loc.T("Admin_Garage_GarageTitle"); } }
    public static string GarageSubtitle { get { return Loc.T("Admin_Garage_GarageSubtitle"); } }
    public static string GarageEmpty { get { return Loc.T("Admin_Garage_GarageEmpty"); } }
    public static string GarageEmptyHint { get { return Loc.T("Admin_Garage_GarageEmptyHint"); } }
    public static string NoMutations { get { return Loc.T("Admin_Garage_NoMutations"); } }
    public static string GarageAdd { get { return Loc.T("Admin_Garage_GarageAdd"); } }
    public static string GarageAddSubtitle { get { return Loc.T("Admin_Garage_GarageAddSubtitle"); } }
    public static string GarageAddButton { get { return Loc.T("Admin_Garage_GarageAddButton"); } }
    public static string GarageAddConfirmTitle { get { return Loc.T("Admin_Garage_GarageAddConfirmTitle"); } }
    public static string GarageAddConfirmText { get { return Loc.T("Admin_Garage_GarageAddConfirmText"); } }
    public static string GarageAdded { get { return Loc.T("Admin_Garage_GarageAdded"); } }
    /// <summary>
    /// ElderType is the field label. The selectable values are the ElderTypes list further down.
    /// </summary>
    public static string ElderType { get { return Loc.T("Admin_Garage_ElderType"); } }
    public static string SpeciesCatalogUnavailable { get { return Loc.T("Admin_Garage_SpeciesCatalogUnavailable"); } }
    public static string SpeciesLoading { get { return Loc.T("Admin_Garage_SpeciesLoading"); } }
    public static string SelectSpecies { get { return Loc.T("Admin_Garage_SelectSpecies"); } }
    public static string GrowthRange { get { return Loc.T("Admin_Garage_GrowthRange"); } }
    public static string Balance { get { return Loc.T("Admin_Garage_Balance"); } }
    public static string NoWalletData { get { return Loc.T("Admin_Garage_NoWalletData"); } }
    public static string AdjustBalance { get { return Loc.T("Admin_Garage_AdjustBalance"); } }
    public static string Amount { get { return Loc.T("Admin_Garage_Amount"); } }
    public static string BalanceGive { get { return Loc.T("Admin_Garage_BalanceGive"); } }
    public static string BalanceTake { get { return Loc.T("Admin_Garage_BalanceTake"); } }
    /// <summary>
    /// AmountInvalid is the only validation text in the garage and wallet group.
    /// </summary>
    public static string AmountInvalid { get { return Loc.T("Admin_Garage_AmountInvalid"); } }
    public static string BalanceApplied { get { return Loc.T("Admin_Garage_BalanceApplied"); } }
    /// <summary>
    /// Admin_Ticket_ keys run from here through HideManagement. The queue filters and status labels
    /// below use more keys with the same prefix.
    /// </summary>
    public static string TicketsTitle { get { return Loc.T("Admin_Ticket_TicketsTitle"); } }
    public static string TicketSearchHint { get { return Loc.T("Admin_Ticket_TicketSearchHint"); } }
    public static string UrgentOnly { get { return Loc.T("Admin_Ticket_UrgentOnly"); } }
    public static string TicketsUnavailable { get { return Loc.T("Admin_Ticket_TicketsUnavailable"); } }
    public static string TicketsEmpty { get { return Loc.T("Admin_Ticket_TicketsEmpty"); } }
    public static string TicketsEmptyHint { get { return Loc.T("Admin_Ticket_TicketsEmptyHint"); } }
    public static string NoTicketSelected { get { return Loc.T("Admin_Ticket_NoTicketSelected"); } }
    public static string NoTicketSelectedHint { get { return Loc.T("Admin_Ticket_NoTicketSelectedHint"); } }
    public static string TicketDetailUnavailable { get { return Loc.T("Admin_Ticket_TicketDetailUnavailable"); } }
    public static string TicketCreated { get { return Loc.T("Admin_Ticket_TicketCreated"); } }
    public static string TicketAssigned { get { return Loc.T("Admin_Ticket_TicketAssigned"); } }
    public static string TicketNobodyAssigned { get { return Loc.T("Admin_Ticket_TicketNobodyAssigned"); } }
    public static string TicketNoMessages { get { return Loc.T("Admin_Ticket_TicketNoMessages"); } }
    /// <summary>
    /// Sender labels for player, staff and internal note are distinct keys.
    /// </summary>
    public static string SenderPlayer { get { return Loc.T("Admin_Ticket_SenderPlayer"); } }
    public static string SenderStaff { get { return Loc.T("Admin_Ticket_SenderStaff"); } }
    public static string InternalNote { get { return Loc.T("Admin_Ticket_InternalNote"); } }
    /// <summary>
    /// Hiding a message has a label, a title, a confirm text and a toast, plus MessageHidden for
    /// the hidden state.
    /// </summary>
    public static string MessageHidden { get { return Loc.T("Admin_Ticket_MessageHidden"); } }
    public static string HideMessage { get { return Loc.T("Admin_Ticket_HideMessage"); } }
    public static string HideMessageTitle { get { return Loc.T("Admin_Ticket_HideMessageTitle"); } }
    public static string HideMessageConfirm { get { return Loc.T("Admin_Ticket_HideMessageConfirm"); } }
    public static string MessageHiddenToast { get { return Loc.T("Admin_Ticket_MessageHiddenToast"); } }
    public static string Attachment { get { return Loc.T("Admin_Ticket_Attachment"); } }
    public static string AttachmentTooltip { get { return Loc.T("Admin_Ticket_AttachmentTooltip"); } }
    public static string Audit { get { return Loc.T("Admin_Ticket_Audit"); } }
    public static string TicketStatus { get { return Loc.T("Admin_Ticket_TicketStatus"); } }
    public static string TicketPriority { get { return Loc.T("Admin_Ticket_TicketPriority"); } }
    /// <summary>
    /// PriorityNormal and PriorityUrgent are the only two results of PriorityLabel, which returns
    /// them for the urgent key and for anything else.
    /// </summary>
    public static string PriorityNormal { get { return Loc.T("Admin_Ticket_PriorityNormal"); } }
    public static string PriorityUrgent { get { return Loc.T("Admin_Ticket_PriorityUrgent"); } }
    public static string TicketAssignees { get { return Loc.T("Admin_Ticket_TicketAssignees"); } }
    public static string AddAssignee { get { return Loc.T("Admin_Ticket_AddAssignee"); } }
    public static string SelectStaff { get { return Loc.T("Admin_Ticket_SelectStaff"); } }
    /// <summary>
    /// Escalation texts, including AlreadyEscalated for a ticket that cannot be escalated again.
    /// </summary>
    public static string TicketEscalation { get { return Loc.T("Admin_Ticket_TicketEscalation"); } }
    public static string Escalate { get { return Loc.T("Admin_Ticket_Escalate"); } }
    public static string EscalateConfirmTitle { get { return Loc.T("Admin_Ticket_EscalateConfirmTitle"); } }
    public static string EscalateConfirmText { get { return Loc.T("Admin_Ticket_EscalateConfirmText"); } }
    public static string AlreadyEscalated { get { return Loc.T("Admin_Ticket_AlreadyEscalated"); } }
    /// <summary>
    /// Public and internal replies have separate labels and result texts (ReplySent,
    /// InternalNoteAdded).
    /// </summary>
    public static string TicketReply { get { return Loc.T("Admin_Ticket_TicketReply"); } }
    public static string ReplyPublic { get { return Loc.T("Admin_Ticket_ReplyPublic"); } }
    public static string ReplyInternal { get { return Loc.T("Admin_Ticket_ReplyInternal"); } }
    public static string ReplyAttachmentHint { get { return Loc.T("Admin_Ticket_ReplyAttachmentHint"); } }
    public static string ReplySent { get { return Loc.T("Admin_Ticket_ReplySent"); } }
    public static string InternalNoteAdded { get { return Loc.T("Admin_Ticket_InternalNoteAdded"); } }
    /// <summary>
    /// Result texts for status, priority, assignee and escalation changes.
    /// </summary>
    public static string StatusUpdated { get { return Loc.T("Admin_Ticket_StatusUpdated"); } }
    public static string PriorityUpdated { get { return Loc.T("Admin_Ticket_PriorityUpdated"); } }
    public static string AssigneeAdded { get { return Loc.T("Admin_Ticket_AssigneeAdded"); } }
    public static string AssigneeRemoved { get { return Loc.T("Admin_Ticket_AssigneeRemoved"); } }
    public static string TicketEscalated { get { return Loc.T("Admin_Ticket_TicketEscalated"); } }
    public static string TicketManagement { get { return Loc.T("Admin_Ticket_TicketManagement"); } }
    public static string ShowManagement { get { return Loc.T("Admin_Ticket_ShowManagement"); } }
    public static string HideManagement { get { return Loc.T("Admin_Ticket_HideManagement"); } }

    /// <summary>Queue quick-filters. Filter values match the web admin's
    /// accepted status values; null = all.</summary>
    public static IReadOnlyList<(string Value, string Label)> TicketQueueFilters => new[]
    {
        (default(string), Loc.T("Admin_Ticket_FilterAll")),
        ("open", Loc.T("Admin_Ticket_FilterOpen")),
        ("waiting_staff", Loc.T("Admin_Ticket_FilterWaiting")),
        ("escalated", Loc.T("Admin_Ticket_FilterEscalated")),
        ("resolved", Loc.T("Admin_Ticket_FilterResolved"))
    };

    /// <summary>Stored status key -> display label ("new" -> "Neu"). Unknown keys
    /// pass through so a new server status still shows something.</summary>
    public static string TicketStatusLabel(string status) => status switch
    {
        "new" => Loc.T("Admin_Ticket_StatusNew"),
        "open" => Loc.T("Admin_Ticket_StatusOpen"),
        "assigned" => Loc.T("Admin_Ticket_StatusAssigned"),
        "waiting_player" => Loc.T("Admin_Ticket_StatusWaitingPlayer"),
        "waiting_staff" => Loc.T("Admin_Ticket_StatusWaitingStaff"),
        "escalated" => Loc.T("Admin_Ticket_StatusEscalated"),
        "resolved" => Loc.T("Admin_Ticket_StatusResolved"),
        "closed" => Loc.T("Admin_Ticket_StatusClosed"),
        null or "" => "—",
        _ => status
    };

    /// <summary>Reverse of <see cref="TicketStatusLabel"/> for a ComboBox selection:
    /// accepts a stored key ("waiting_staff") or a label spelled like one
    /// ("Waiting Team" -> "waitingteam" -> waiting_staff). Keeps letters only,
    /// lowercased, then matches the known keys. Unrecognized -> null.</summary>
    public static string? TicketStatusKeyFromLabel(string? label)
    {
        // Keeps only characters for which char.IsLetter is true, then lowercases with the
        // invariant culture. Null is treated as empty. Examples: "Waiting (Team)" becomes
        // "waitingteam", "waiting_player" becomes "waitingplayer", and "Open!" becomes "open".
        // Because the input is reduced to letters, a localized label matches only if it spells a
        // key.
        var normalized = new string((label ?? "").Where(char.IsLetter).ToArray()).ToLowerInvariant();
        // Constant patterns are tried before the guarded cases, and the two waiting guards run in
        // order. So "waitingplayerteam" becomes waiting_player, "waitingstaff" or "waitingteam"
        // becomes waiting_staff, and a bare "waiting" matches neither guard and gives null.
        return normalized switch
        {
            "new" => "new",
            "open" => "open",
            "assigned" => "assigned",
            "escalated" => "escalated",
            "resolved" => "resolved",
            "closed" => "closed",
            _ when normalized.StartsWith("waiting") && normalized.Contains("player") => "waiting_player",
            _ when normalized.StartsWith("waiting") && (normalized.Contains("staff") || normalized.Contains("team")) => "waiting_staff",
            _ => null
        };
    }

    /// <summary>Any status form -> display label: recognized forms map through
    /// <see cref="TicketStatusLabel"/>; anything else shows as given, null as a dash.</summary>
    public static string TicketStatusDisplay(string? label)
    {
        // Turns any form into a key first, so "Waiting Staff" and "waiting_staff" both end up at
        // TicketStatusLabel("waiting_staff").
        var key = TicketStatusKeyFromLabel(label);
        // When no key is found the input comes back unchanged, so "Neu" shows as "Neu". Null
        // becomes the dash, but an empty string stays empty, because only null reaches the ??
        // operator; TicketStatusLabel, by contrast, maps "" to the dash.
        return key != null ? TicketStatusLabel(key) : label ?? "—";
    }

    /// <summary>Priority key -> label; anything that isn't explicitly urgent is normal.</summary>
    public static string PriorityLabel(string? priority) =>
        priority == "urgent" ? PriorityUrgent : PriorityNormal;

    /// <summary>
    /// Expression-bodied, so each read builds a new array and calls Loc.T again. Value is the
    /// stored form ("Male"/"Female"), and Label is the localized text.
    /// </summary>
    public static IReadOnlyList<(string Value, string Label)> Genders => new[]
    {
        ("Male", Loc.T("Admin_Enum_GenderMale")), ("Female", Loc.T("Admin_Enum_GenderFemale"))
    };

    /// <summary>
    /// Only "none" is localized. The frail and prime labels are literal strings that stay the same
    /// in every language.
    /// </summary>
    public static IReadOnlyList<(string Value, string Label)> ElderTypes => new[]
    {
        ("none", Loc.T("Admin_Enum_ElderNone")), ("frail", "Frail"), ("prime", "Prime")
    };

    /// <summary>
    /// Compares case-insensitively. With no match, FirstOrDefault returns the default tuple, whose
    /// Label is null, so the input is returned, or the dash if the input is null. Examples:
    /// "female" gives the localized Female label, "Other" gives "Other", and null gives "—".
    /// </summary>
    public static string GenderLabel(string? gender) =>
        Genders.FirstOrDefault(g => string.Equals(g.Value, gender, System.StringComparison.OrdinalIgnoreCase)).Label
        ?? gender ?? "—";

    /// <summary>Bool variant for callers holding the server's IsFemale flag.</summary>
    public static string GenderLabel(bool female) => Loc.T(female ? "Admin_Enum_GenderFemale" : "Admin_Enum_GenderMale");

    /// <summary>Server WeatherState enum name -> label: known presets localize
    /// (letters only, lowercased, matched against the preset table), unknown
    /// presets fall back to their own name with underscores spaced and the first
    /// letter capitalized.</summary>
    public static string WeatherPresetLabel(string preset)
    {
        // The preset must be non-null, because Enumerable.Where throws ArgumentNullException on a
        // null source. Example: "Rain_Thunderstorm" becomes "rainthunderstorm".
        var normalized = new string(preset.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        // Exact matches on the normalized name, so "rain" and "rainlight" are distinct entries and
        // their order does not matter.
        var localized = normalized switch
        {
            "clearskies" => Loc.T("Admin_WeatherPreset_ClearSkies"),
            "partlycloudy" => Loc.T("Admin_WeatherPreset_PartlyCloudy"),
            "cloudy" => Loc.T("Admin_WeatherPreset_Cloudy"),
            "overcast" => Loc.T("Admin_WeatherPreset_Overcast"),
            "foggy" => Loc.T("Admin_WeatherPreset_Foggy"),
            "sandduststorm" => Loc.T("Admin_WeatherPreset_SandDustStorm"),
            "sanddustcalm" => Loc.T("Admin_WeatherPreset_SandDustCalm"),
            "snowblizzard" => Loc.T("Admin_WeatherPreset_SnowBlizzard"),
            "rainthunderstorm" => Loc.T("Admin_WeatherPreset_RainThunderstorm"),
            "rainlight" => Loc.T("Admin_WeatherPreset_RainLight"),
            "rain" => Loc.T("Admin_WeatherPreset_Rain"),
            "snowlight" => Loc.T("Admin_WeatherPreset_SnowLight"),
            "snow" => Loc.T("Admin_WeatherPreset_Snow"),
            _ => null
        };
        // Known presets return here. Only unknown names reach the formatting below.
        if (localized != null)
            return localized;
        // Unknown names keep their original casing apart from the first letter: "heavy_hail"
        // becomes "heavy hail" and then "Heavy hail", while "HEAVY_HAIL" becomes "HEAVY HAIL".
        var spaced = preset.Replace('_', ' ');
        // An empty preset has no first character to capitalize and is returned as is. spaced[1..]
        // keeps the rest of the text unchanged.
        return spaced.Length > 0 ? char.ToUpperInvariant(spaced[0]) + spaced[1..] : preset;
    }

    // ---------- T-8a Server workstation (admin overlay only) ----------

    public static string ServerOverview { get { return Loc.T("Admin_Server_ServerOverview"); } }
    /// <summary>
    /// Admin_Server_ keys: the titles whose subtitles are in ServerTexts under Admin_ServerPage_
    /// keys. ServerStatus through ServerMap have no subtitle counterpart.
    /// </summary>
    public static string ServerEnvironment { get { return Loc.T("Admin_Server_ServerEnvironment"); } }
    public static string ServerRules { get { return Loc.T("Admin_Server_ServerRules"); } }
    public static string ServerCommunication { get { return Loc.T("Admin_Server_ServerCommunication"); } }
    public static string ServerMaintenance { get { return Loc.T("Admin_Server_ServerMaintenance"); } }
    public static string ServerActivity { get { return Loc.T("Admin_Server_ServerActivity"); } }
    public static string ServerDiagnostics { get { return Loc.T("Admin_Server_ServerDiagnostics"); } }
    public static string ServerStatus { get { return Loc.T("Admin_Server_ServerStatus"); } }
    public static string ServerPlayers { get { return Loc.T("Admin_Server_ServerPlayers"); } }
    public static string ServerPlayersOnly { get { return Loc.T("Admin_Server_ServerPlayersOnly"); } }
    public static string ServerSlots { get { return Loc.T("Admin_Server_ServerSlots"); } }
    public static string ServerMap { get { return Loc.T("Admin_Server_ServerMap"); } }

    // ---------- T-8a Server > Environment ----------
    public static string Saved { get { return Loc.T("Admin_Env_Saved"); } }
    public static string Weather { get { return Loc.T("Admin_Env_Weather"); } }
    public static string WeatherSubtitle { get { return Loc.T("Admin_Env_WeatherSubtitle"); } }
    /// <summary>
    /// Reads Admin_Env_WeatherCycle, which is a different key from ServerTexts.WeatherCycle. Inside
    /// ServerTexts the bare name refers to that nested one.
    /// </summary>
    public static string WeatherCycle { get { return Loc.T("Admin_Env_WeatherCycle"); } }
    public static string WeatherLoop { get { return Loc.T("Admin_Env_WeatherLoop"); } }
    public static string WeatherSteps { get { return Loc.T("Admin_Env_WeatherSteps"); } }
    public static string WeatherNoSteps { get { return Loc.T("Admin_Env_WeatherNoSteps"); } }
    /// <summary>
    /// Weather cycle step fields: hold, transition and chance. WeatherJump with its seconds field
    /// and button is a separate action.
    /// </summary>
    public static string WeatherHold { get { return Loc.T("Admin_Env_WeatherHold"); } }
    public static string WeatherTransition { get { return Loc.T("Admin_Env_WeatherTransition"); } }
    public static string WeatherChance { get { return Loc.T("Admin_Env_WeatherChance"); } }
    public static string WeatherJump { get { return Loc.T("Admin_Env_WeatherJump"); } }
    public static string WeatherTransitionSeconds { get { return Loc.T("Admin_Env_WeatherTransitionSeconds"); } }
    public static string WeatherJumpButton { get { return Loc.T("Admin_Env_WeatherJumpButton"); } }
    public static string WeatherSwitching { get { return Loc.T("Admin_Env_WeatherSwitching"); } }
    /// <summary>
    /// Night brightness has a label, a fixed-mode text and a value text, each under its own key.
    /// </summary>
    public static string NightBrightness { get { return Loc.T("Admin_Env_NightBrightness"); } }
    public static string NightBrightnessFixed { get { return Loc.T("Admin_Env_NightBrightnessFixed"); } }
    public static string NightBrightnessValue { get { return Loc.T("Admin_Env_NightBrightnessValue"); } }
    /// <summary>
    /// Group limits follow the name/Subtitle/Enabled triple, plus a custom option with its own
    /// tooltip, a maximum, an apply button and a confirmation pair.
    /// </summary>
    public static string GroupLimits { get { return Loc.T("Admin_Env_GroupLimits"); } }
    public static string GroupLimitsSubtitle { get { return Loc.T("Admin_Env_GroupLimitsSubtitle"); } }
    public static string GroupLimitsEnabled { get { return Loc.T("Admin_Env_GroupLimitsEnabled"); } }
    public static string GroupLimitsCustom { get { return Loc.T("Admin_Env_GroupLimitsCustom"); } }
    public static string GroupLimitsCustomTooltip { get { return Loc.T("Admin_Env_GroupLimitsCustomTooltip"); } }
    public static string GroupLimitsMax { get { return Loc.T("Admin_Env_GroupLimitsMax"); } }
    public static string ApplyGroupLimits { get { return Loc.T("Admin_Env_ApplyGroupLimits"); } }
    public static string GroupLimitsConfirmTitle { get { return Loc.T("Admin_Env_GroupLimitsConfirmTitle"); } }
    public static string GroupLimitsConfirmText { get { return Loc.T("Admin_Env_GroupLimitsConfirmText"); } }

    // ---------- T-8b extra keys ----------
    public static string InvalidNumberField { get { return Loc.T("Admin_Common_InvalidNumberField"); } }
    /// <summary>
    /// Admin_Common_ keys run from here through BanConfirmHours. Despite the prefix, they cover
    /// moderation, errors, tickets, wallet history, catalogs and the embedded web admin.
    /// </summary>
    public static string ModerationSubtitle { get { return Loc.T("Admin_Common_ModerationSubtitle"); } }
    public static string BanConfirmPermanent { get { return Loc.T("Admin_Common_BanConfirmPermanent"); } }
    public static string AdvancedRevokeWarning { get { return Loc.T("Admin_Common_AdvancedRevokeWarning"); } }
    /// <summary>
    /// The property name ends in Text but the key does not (Admin_Common_ActionSent), so a search
    /// for the property name will not find the key.
    /// </summary>
    public static string ActionSentText { get { return Loc.T("Admin_Common_ActionSent"); } }
    public static string ErrorActionUnavailable { get { return Loc.T("Admin_Common_ErrorActionUnavailable"); } }
    /// <summary>
    /// The Error* texts are separate from ApiErrorText's table. ApiError never reads them, so
    /// editing them does not change mapped API errors.
    /// </summary>
    public static string ErrorSessionExpired { get { return Loc.T("Admin_Common_ErrorSessionExpired"); } }
    public static string ErrorServerContext { get { return Loc.T("Admin_Common_ErrorServerContext"); } }
    public static string ErrorTargetInvalid { get { return Loc.T("Admin_Common_ErrorTargetInvalid"); } }
    public static string ErrorValidation { get { return Loc.T("Admin_Common_ErrorValidation"); } }
    public static string ErrorOnlineRequired { get { return Loc.T("Admin_Common_ErrorOnlineRequired"); } }
    public static string ErrorUnexpected { get { return Loc.T("Admin_Common_ErrorUnexpected"); } }
    public static string ErrorNetwork { get { return Loc.T("Admin_Common_ErrorNetwork"); } }
    public static string ErrorRejected { get { return Loc.T("Admin_Common_ErrorRejected"); } }
    public static string ErrorOwnerOnly { get { return Loc.T("Admin_Common_ErrorOwnerOnly"); } }
    public static string ErrorReadStateMissing { get { return Loc.T("Admin_Common_ErrorReadStateMissing"); } }
    /// <summary>
    /// Ticket-related notices that live under Admin_Common_ rather than Admin_Ticket_.
    /// </summary>
    public static string TicketsBridgeDisabled { get { return Loc.T("Admin_Common_TicketsBridgeDisabled"); } }
    public static string QueueStale { get { return Loc.T("Admin_Common_QueueStale"); } }
    public static string TicketNeedsInternalId { get { return Loc.T("Admin_Common_TicketNeedsInternalId"); } }
    public static string TicketManageHint { get { return Loc.T("Admin_Common_TicketManageHint"); } }
    public static string SetStatus { get { return Loc.T("Admin_Common_SetStatus"); } }
    public static string SelectionChanged { get { return Loc.T("Admin_Common_SelectionChanged"); } }
    public static string SelectionChangedAction { get { return Loc.T("Admin_Common_SelectionChangedAction"); } }
    /// <summary>
    /// Wallet history texts: titles, column headers, a no-reason placeholder and a truncation
    /// notice.
    /// </summary>
    public static string WalletHistory { get { return Loc.T("Admin_Common_WalletHistory"); } }
    public static string WalletHistorySubtitle { get { return Loc.T("Admin_Common_WalletHistorySubtitle"); } }
    public static string WalletHistoryUnavailable { get { return Loc.T("Admin_Common_WalletHistoryUnavailable"); } }
    public static string WalletHistoryEmpty { get { return Loc.T("Admin_Common_WalletHistoryEmpty"); } }
    public static string WalletHistoryWhen { get { return Loc.T("Admin_Common_WalletHistoryWhen"); } }
    public static string WalletHistoryReason { get { return Loc.T("Admin_Common_WalletHistoryReason"); } }
    public static string WalletHistoryAmount { get { return Loc.T("Admin_Common_WalletHistoryAmount"); } }
    public static string WalletHistoryBalanceAfter { get { return Loc.T("Admin_Common_WalletHistoryBalanceAfter"); } }
    public static string WalletHistoryNoReason { get { return Loc.T("Admin_Common_WalletHistoryNoReason"); } }
    public static string WalletHistoryTruncated { get { return Loc.T("Admin_Common_WalletHistoryTruncated"); } }
    /// <summary>
    /// Catalog status texts cover mutations, species, build, read time and reason, plus a reload
    /// action.
    /// </summary>
    public static string CatalogsTitle { get { return Loc.T("Admin_Common_CatalogsTitle"); } }
    public static string CatalogsHint { get { return Loc.T("Admin_Common_CatalogsHint"); } }
    public static string CatalogsStatus { get { return Loc.T("Admin_Common_CatalogsStatus"); } }
    public static string CatalogsMutations { get { return Loc.T("Admin_Common_CatalogsMutations"); } }
    public static string CatalogsSpecies { get { return Loc.T("Admin_Common_CatalogsSpecies"); } }
    public static string CatalogsBuild { get { return Loc.T("Admin_Common_CatalogsBuild"); } }
    public static string CatalogsReadAt { get { return Loc.T("Admin_Common_CatalogsReadAt"); } }
    public static string CatalogsReason { get { return Loc.T("Admin_Common_CatalogsReason"); } }
    public static string CatalogsReload { get { return Loc.T("Admin_Common_CatalogsReload"); } }
    public static string RequestCancelled { get { return Loc.T("Admin_Common_RequestCancelled"); } }
    /// <summary>
    /// Texts for the embedded web admin's controls: back, forward, reload, home, open player, reset
    /// session, and a load failure message.
    /// </summary>
    public static string WebAdminTooltip { get { return Loc.T("Admin_Common_WebAdminTooltip"); } }
    public static string WebAdminTitle { get { return Loc.T("Admin_Common_WebAdminTitle"); } }
    public static string WebBack { get { return Loc.T("Admin_Common_WebBack"); } }
    public static string WebForward { get { return Loc.T("Admin_Common_WebForward"); } }
    public static string WebReload { get { return Loc.T("Admin_Common_WebReload"); } }
    public static string WebHome { get { return Loc.T("Admin_Common_WebHome"); } }
    public static string WebOpenPlayer { get { return Loc.T("Admin_Common_WebOpenPlayer"); } }
    public static string WebOpenPlayerTooltip { get { return Loc.T("Admin_Common_WebOpenPlayerTooltip"); } }
    public static string WebResetSession { get { return Loc.T("Admin_Common_WebResetSession"); } }
    public static string WebResetSessionTooltip { get { return Loc.T("Admin_Common_WebResetSessionTooltip"); } }
    public static string WebAdminLoadFailed { get { return Loc.T("Admin_Common_WebAdminLoadFailed"); } }
    /// <summary>
    /// WeatherPreset is the field label. The preset names themselves come from WeatherPresetLabel
    /// above.
    /// </summary>
    public static string WeatherPreset { get { return Loc.T("Admin_Common_WeatherPreset"); } }
    public static string BanConfirmHours { get { return Loc.T("Admin_Common_BanConfirmHours"); } }

    // ---------- Access ----------
    public static string NoPermissionForAction { get { return Loc.T("Admin_Access_NoPermissionForAction"); } }
    /// <summary>
    /// Admin_Access_ keys run from here through No, and include the Yes and No texts used elsewhere
    /// in this class.
    /// </summary>
    public static string AccessRevoked { get { return Loc.T("Admin_Access_AccessRevoked"); } }
    public static string AccessRevokedHint { get { return Loc.T("Admin_Access_AccessRevokedHint"); } }
    public static string NoPermissions { get { return Loc.T("Admin_Access_NoPermissions"); } }
    public static string NoPermissionsHint { get { return Loc.T("Admin_Access_NoPermissionsHint"); } }
    public static string NoRoleAccess { get { return Loc.T("Admin_Access_NoRoleAccess"); } }
    public static string NoRoleAccessHint { get { return Loc.T("Admin_Access_NoRoleAccessHint"); } }
    /// <summary>
    /// Owner and member appear twice: as role labels (Role*) and as access summary texts (Access*),
    /// under distinct keys.
    /// </summary>
    public static string RoleOwner { get { return Loc.T("Admin_Access_RoleOwner"); } }
    public static string RoleMember { get { return Loc.T("Admin_Access_RoleMember"); } }
    public static string RoleTooltip { get { return Loc.T("Admin_Access_RoleTooltip"); } }
    public static string AccessSummary { get { return Loc.T("Admin_Access_AccessSummary"); } }
    public static string AccessSummaryHint { get { return Loc.T("Admin_Access_AccessSummaryHint"); } }
    public static string AccessMember { get { return Loc.T("Admin_Access_AccessMember"); } }
    public static string AccessOwner { get { return Loc.T("Admin_Access_AccessOwner"); } }
    public static string AccessManageAdmins { get { return Loc.T("Admin_Access_AccessManageAdmins"); } }
    public static string AccessPermissions { get { return Loc.T("Admin_Access_AccessPermissions"); } }
    public static string AccessFeatures { get { return Loc.T("Admin_Access_AccessFeatures"); } }
    public static string Yes { get { return Loc.T("Admin_Access_Yes"); } }
    public static string No { get { return Loc.T("Admin_Access_No"); } }

    // ---------- T-11b support catalogs + ticket transcript ----------
    /// <summary>The server returns only codes as error text —
    /// the overlay maps them to prose so codes never reach the player.</summary>
    public static string ApiError(Services.ApiError? error, string fallback)
    {
        // A null error returns the fallback before Code is read. Through the one-argument
        // overload, this returns the Ov_Error_RequestFailed text.
        if (error == null)
            return fallback;
        // Mapped first so the branch below can still use it when the message is blank.
        // ApiErrorText matches the exact, case-sensitive code, and a null or unlisted code gives
        // null. Several entries use keys outside the Admin_ApiError_ family: license and provider
        // codes read Ov_Error_ keys, and transcript_not_available reads AdminArchive_NoTranscript.
        // license_missing and license_not_started share one text. Example: with Loc.Language "de",
        // code "player_not_found" and message "Spieler fehlt", the message is returned; with a
        // blank message, the mapped text is returned.
        var mapped = ApiErrorText(error.Code);
        // Overlay-built errors and German sessions show the error's own text when
        // there is one; everything else maps the code through the table below.
        if (Loc.Language == "de" || IsOverlayBuilt(error.Code))
            return string.IsNullOrWhiteSpace(error.Message) ? mapped ?? fallback : error.Message;
        // Reached when the language is not "de" and the code lacks the overlay_ or http_ prefix.
        // The prefix test is ordinal and case-sensitive, so "HTTP_500" lands here.
        // "player_not_found" gives the mapped text even when the server sent a message, and an
        // unlisted code gives the fallback. Through the one-argument overload, that fallback is
        // AlvefenErrorText.Describe of a with-copy of the error whose Message is null, so the
        // caller's error object is left unchanged.
        return mapped ?? fallback;
    }

    /// <summary>Variant without a caller fallback: a missing error reads as a failed
    /// request, otherwise the error is described without its own message text.</summary>
    public static string ApiError(Services.ApiError? error) =>
        ApiError(error, error == null ? Loc.T("Ov_Error_RequestFailed") : AlvefenErrorText.Describe(error with { Message = null }));

    /// <summary>Layers that bypass the table: overlay-name codes (overlay_*) and
    /// synthesized transport errors (http_*).</summary>
    private static bool IsOverlayBuilt(string? code) =>
        code != null && (code.StartsWith("overlay_", System.StringComparison.Ordinal)
                         || code.StartsWith("http_", System.StringComparison.Ordinal));

    /// <summary>Code -> mapped text; null when the code is unknown.</summary>
    internal static string? ApiErrorText(string? code) => code switch
    {
        "invalid_request" => Loc.T("Admin_ApiError_InvalidRequest"),
        "invalid_target" => Loc.T("Admin_ApiError_InvalidTarget"),
        "player_not_found" => Loc.T("Admin_ApiError_PlayerNotFound"),
        "idempotency_key_required" => Loc.T("Admin_ApiError_IdempotencyKeyRequired"),
        "mirror_server_mismatch" => Loc.T("Admin_ApiError_MirrorServerMismatch"),
        "feature_not_entitled" => Loc.T("Admin_ApiError_FeatureNotEntitled"),
        "feature_not_licensed" => Loc.T("Ov_Error_FeatureNotLicensed"),
        "license_missing" or "license_not_started" => Loc.T("Ov_Error_LicenseMissing"),
        "license_suspended" => Loc.T("Ov_Error_LicenseSuspended"),
        "license_expired" => Loc.T("Ov_Error_LicenseExpired"),
        "license_cancelled" => Loc.T("Ov_Error_LicenseCancelled"),
        "license_pending" => Loc.T("Ov_Error_LicensePending"),
        "license_server_limit_exceeded" => Loc.T("Ov_Error_LicenseServerLimit"),
        "provider_forbidden" => Loc.T("Ov_Error_ProviderForbidden"),
        "provider_unauthorized" => Loc.T("Ov_Error_ProviderUnauthorized"),
        "provider_not_found" => Loc.T("Ov_Error_ProviderNotFound"),
        "provider_unavailable" => Loc.T("Ov_Error_ProviderUnavailable"),
        "provider_rate_limited" => Loc.T("Ov_Error_ProviderRateLimited"),
        "provider_timeout" => Loc.T("Ov_Error_ProviderTimeout"),
        "provider_invalid_response" => Loc.T("Ov_Error_ProviderInvalidResponse"),
        "invalid_policy_key" => Loc.T("Admin_ApiError_InvalidPolicyKey"),
        "invalid_role" => Loc.T("Admin_ApiError_InvalidRole"),
        "role_active" => Loc.T("Admin_ApiError_RoleActive"),
        "role_not_found" => Loc.T("Admin_ApiError_RoleNotFound"),
        "member_not_found" => Loc.T("Admin_ApiError_MemberNotFound"),
        "invalid_steam_id" => Loc.T("Admin_ApiError_InvalidSteamId"),
        "game_agent_not_paired" => Loc.T("Admin_ApiError_GameAgentNotPaired"),
        "ingame_admin_exists" => Loc.T("Admin_ApiError_IngameAdminExists"),
        "ingame_admin_limit" => Loc.T("Admin_ApiError_IngameAdminLimit"),
        "ingame_admin_not_found" => Loc.T("Admin_ApiError_IngameAdminNotFound"),
        "snapshot_not_found" => Loc.T("Admin_ApiError_SnapshotNotFound"),
        "restore_expired" => Loc.T("Admin_ApiError_RestoreExpired"),
        "restore_in_progress" => Loc.T("Admin_ApiError_RestoreInProgress"),
        "restore_already_done" => Loc.T("Admin_ApiError_RestoreAlreadyDone"),
        "restore_garage_check_required" => Loc.T("Admin_ApiError_RestoreGarageCheckRequired"),
        "restore_key_mismatch" => Loc.T("Admin_ApiError_RestoreKeyMismatch"),
        "restore_not_started" => Loc.T("Admin_ApiError_RestoreNotStarted"),
        // Extras workstation.
        "extras_base_missing" => Loc.T("Admin_ApiError_ExtrasBaseMissing"),
        "extras_bulk_invalid" => Loc.T("Admin_ApiError_ExtrasBulkInvalid"),
        "extras_description_long" => Loc.T("Admin_ApiError_ExtrasDescriptionLong"),
        "extras_invalid_default" => Loc.T("Admin_ApiError_ExtrasInvalidDefault"),
        "extras_invalid_offer" => Loc.T("Admin_ApiError_ExtrasInvalidOffer"),
        "extras_invalid_rule" => Loc.T("Admin_ApiError_ExtrasInvalidRule"),
        "extras_manage_denied" => Loc.T("Admin_ApiError_ExtrasManageDenied"),
        "extras_mirror_invalid" => Loc.T("Admin_ApiError_ExtrasMirrorInvalid"),
        "extras_rule_invalid" => Loc.T("Admin_ApiError_ExtrasRuleInvalid"),
        "extras_rule_missing" => Loc.T("Admin_ApiError_ExtrasRuleMissing"),
        "extras_surcharge_disabled" => Loc.T("Admin_ApiError_ExtrasSurchargeDisabled"),
        "extras_tier_managed" => Loc.T("Admin_ApiError_ExtrasTierManaged"),
        "extras_tier_of_tier" => Loc.T("Admin_ApiError_ExtrasTierOfTier"),
        "extras_tiers_changed" => Loc.T("Admin_ApiError_ExtrasTiersChanged"),
        "extras_tiers_invalid" => Loc.T("Admin_ApiError_ExtrasTiersInvalid"),
        "extras_unknown_species" => Loc.T("Admin_ApiError_ExtrasUnknownSpecies"),
        "invalid_category" => Loc.T("Admin_ApiError_InvalidCategory"),
        "message_empty" => Loc.T("Admin_ApiError_MessageEmpty"),
        "message_too_long" => Loc.T("Admin_ApiError_MessageTooLong"),
        "message_not_found" => Loc.T("Admin_ApiError_MessageNotFound"),
        "support_invalid" => Loc.T("Admin_ApiError_SupportInvalid"),
        "support_rejected" => Loc.T("Admin_ApiError_SupportRejected"),
        "support_ticket_not_found" => Loc.T("Admin_ApiError_SupportTicketNotFound"),
        "ticket_not_closed" => Loc.T("Admin_ApiError_TicketNotClosed"),
        // Archive transcript read.
        "transcript_not_available" => Loc.T("AdminArchive_NoTranscript"),
        "discord_guild_not_linked" => Loc.T("Admin_ApiError_DiscordGuildNotLinked"),
        "discord_ticket_exists" => Loc.T("Admin_ApiError_DiscordTicketExists"),
        "discord_not_linked" => Loc.T("Admin_ApiError_DiscordNotLinked"),
        "discord_not_member" => Loc.T("Admin_ApiError_DiscordNotMember"),
        "discord_cannot_create" => Loc.T("Admin_ApiError_DiscordCannotCreate"),
        "discord_unavailable" => Loc.T("Admin_ApiError_DiscordUnavailable"),
        "discord_create_failed" => Loc.T("Admin_ApiError_DiscordCreateFailed"),
        "discord_sync_pending" => Loc.T("Admin_ApiError_DiscordSyncPending"),
        "invalid_voice_range" => Loc.T("Admin_ApiError_InvalidVoiceRange"),
        "invalid_voice_falloff" => Loc.T("Admin_ApiError_InvalidVoiceFalloff"),
        "invalid_voice_min_volume" => Loc.T("Admin_ApiError_InvalidVoiceMinVolume"),
        "invalid_group_settings" => Loc.T("Admin_ApiError_InvalidGroupSettings"),
        "invalid_group_size" => Loc.T("Admin_ApiError_InvalidGroupSize"),
        _ => null
    };
}
