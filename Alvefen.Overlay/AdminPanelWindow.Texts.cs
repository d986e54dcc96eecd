/*
 * Holds the admin window's fixed UI text as nested static classes, one per area (extras rules,
 * extras tiers, garage, messages, role policies, panel visibility, voice, weather), plus two small
 * records for the extras tier editor. Each text property is expression-bodied, so every read calls
 * Loc.T again with a constant key and nothing is cached in these classes. Members that take an
 * argument pass their key and that argument to Loc.F, or to Loc.Plural for a count. Keys follow
 * one pattern, "AdminUi_" + area segment + "_" + member name, and the two Save properties are the
 * exceptions, reading AdminText.Save instead of a key of their own.
 */
using System.Windows;
using Alvefen.Overlay.Services;
using ExtrasSnap = Alvefen.Overlay.Services.AldaDexAdmin.ExtrasConfigSnapshot;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    internal static partial class ExtrasTexts
    {
        /// <summary>
        /// The key repeats the property name after "AdminUi_Extras_" (here
        /// "AdminUi_Extras_RulesHelp"), so a renamed property needs its key string changed by hand
        /// to keep the two in step.
        /// </summary>
        public static string RulesHelp => Loc.T("AdminUi_Extras_RulesHelp");
        public static string NoRules => Loc.T("AdminUi_Extras_NoRules");
        public static string ChooseSpecies => Loc.T("AdminUi_Extras_ChooseSpecies");
        public static string PriceCaption => Loc.T("AdminUi_Extras_PriceCaption");
        public static string PriceInherit => Loc.T("AdminUi_Extras_PriceInherit");
        public static string PriceSurcharge => Loc.T("AdminUi_Extras_PriceSurcharge");
        public static string PriceFixed => Loc.T("AdminUi_Extras_PriceFixed");
        /// <summary>
        /// PriceValueSurcharge and PriceValueFixed are separate keys, so the surcharge and fixed
        /// price modes each get their own label.
        /// </summary>
        public static string PriceValueSurcharge => Loc.T("AdminUi_Extras_PriceValueSurcharge");
        public static string PriceValueFixed => Loc.T("AdminUi_Extras_PriceValueFixed");
        public static string NoSpecies => Loc.T("AdminUi_Extras_NoSpecies");
    }

    /// <summary>
    /// Uses the area segment "ExtrasTier", not "Extras", so its keys cannot collide with
    /// ExtrasTexts even where member names match, such as NoSpecies against SpeciesCaption.
    /// </summary>
    internal static class ExtrasTierTexts
    {
        public static string Caption => Loc.T("AdminUi_ExtrasTier_Caption");
        public static string Help => Loc.T("AdminUi_ExtrasTier_Help");
        public static string Caveat => Loc.T("AdminUi_ExtrasTier_Caveat");
        public static string NoTiers => Loc.T("AdminUi_ExtrasTier_NoTiers");
        public static string Edit => Loc.T("AdminUi_ExtrasTier_Edit");
        /// <summary>
        /// NeedsWriteAccess and NoSession are separate keys, so a missing permission and a missing
        /// session show different messages.
        /// </summary>
        public static string NeedsWriteAccess => Loc.T("AdminUi_ExtrasTier_NeedsWriteAccess");
        public static string NoSession => Loc.T("AdminUi_ExtrasTier_NoSession");
        public static string Title => Loc.T("AdminUi_ExtrasTier_Title");
        public static string Back => Loc.T("AdminUi_ExtrasTier_Back");
        public static string TemplateCaption => Loc.T("AdminUi_ExtrasTier_TemplateCaption");
        public static string SpeciesCaption => Loc.T("AdminUi_ExtrasTier_SpeciesCaption");
        public static string SpeciesHelp => Loc.T("AdminUi_ExtrasTier_SpeciesHelp");
        public static string Blocked => Loc.T("AdminUi_ExtrasTier_Blocked");
        public static string OnBase => Loc.T("AdminUi_ExtrasTier_OnBase");
        public static string AllToBase => Loc.T("AdminUi_ExtrasTier_AllToBase");
        public static string Save => Loc.T("AdminUi_ExtrasTier_Save");
        public static string ToBase => Loc.T("AdminUi_ExtrasTier_ToBase");
        public static string NoChanges => Loc.T("AdminUi_ExtrasTier_NoChanges");
        public static string Saved => Loc.T("AdminUi_ExtrasTier_Saved");
        public static string Changed => Loc.T("AdminUi_ExtrasTier_Changed");
        public static string Unknown => Loc.T("AdminUi_ExtrasTier_Unknown");
        public static string MirrorLater => Loc.T("AdminUi_ExtrasTier_MirrorLater");

        /// <summary>
        /// Unlike the plain properties, these methods pass an argument to Loc.F along with the key;
        /// for example TierOf("X") hands "AdminUi_ExtrasTier_TierOf" and "X" to Loc.F.
        /// </summary>
        public static string TierOf(string baseName) => Loc.F("AdminUi_ExtrasTier_TierOf", baseName);
        public static string RemovedTier(string baseName) => Loc.F("AdminUi_ExtrasTier_RemovedTier", baseName);
        /// <summary>
        /// Pending passes an id, while Rejected and RollbackFailed pass a reason string, and each
        /// goes to Loc.F unchanged.
        /// </summary>
        public static string Pending(string id) => Loc.F("AdminUi_ExtrasTier_Pending", id);
        public static string Rejected(string reason) => Loc.F("AdminUi_ExtrasTier_Rejected", reason);
        public static string RollbackFailed(string reason) => Loc.F("AdminUi_ExtrasTier_RollbackFailed", reason);

        /// <summary>
        /// RollbackSkipped and DuplicateIds take no argument, so they stay plain Loc.T properties
        /// even though they sit after the formatted methods.
        /// </summary>
        public static string RollbackSkipped => Loc.T("AdminUi_ExtrasTier_RollbackSkipped");
        public static string DuplicateIds => Loc.T("AdminUi_ExtrasTier_DuplicateIds");
    }

    /// <summary>
    /// Private, so only AdminPanelWindow can build it; it pairs the base offer id with an extras
    /// snapshot, and as a record it compares by both values rather than by reference.
    /// </summary>
    private sealed record ExtrasTierEditorState(string BaseOfferId, ExtrasSnap Snapshot);

    /// <summary>
    /// Price is int? so a row can carry no price at all (null), which is different from a price of
    /// 0; the two string fields are stored exactly as given.
    /// </summary>
    internal sealed record ExtrasTierRow(string Species, string Current, int? Price);

    /// <summary>
    /// All keys use "AdminUi_Garage_" followed by the member name, except Save.
    /// </summary>
    internal static class GarageTexts
    {
        public static string TabExisting => Loc.T("AdminUi_Garage_TabExisting");
        public static string TabAdd => Loc.T("AdminUi_Garage_TabAdd");
        public static string ReadOnlyHint => Loc.T("AdminUi_Garage_ReadOnlyHint");
        public static string Loading => Loc.T("AdminUi_Garage_Loading");
        public static string LoadFailed => Loc.T("AdminUi_Garage_LoadFailed");
        public static string AppliesOnRestore => Loc.T("AdminUi_Garage_AppliesOnRestore");
        public static string Progression => Loc.T("AdminUi_Garage_Progression");
        public static string Vitals => Loc.T("AdminUi_Garage_Vitals");
        public static string Mutations => Loc.T("AdminUi_Garage_Mutations");
        public static string Elder => Loc.T("AdminUi_Garage_Elder");
        public static string Parked => Loc.T("AdminUi_Garage_Parked");
        public static string Health => Loc.T("AdminUi_Garage_Health");
        public static string Hunger => Loc.T("AdminUi_Garage_Hunger");
        public static string Thirst => Loc.T("AdminUi_Garage_Thirst");
        public static string Max => Loc.T("AdminUi_Garage_Max");
        public static string Discard => Loc.T("AdminUi_Garage_Discard");
        /// <summary>
        /// Save reads AdminText.Save instead of a garage key, so this label always matches whatever
        /// that property returns.
        /// </summary>
        public static string Save => AdminText.Save;
        public static string SaveMutations => Loc.T("AdminUi_Garage_SaveMutations");
        public static string NothingChanged => Loc.T("AdminUi_Garage_NothingChanged");
        public static string Saved => Loc.T("AdminUi_Garage_Saved");
        public static string NotApplied => Loc.T("AdminUi_Garage_NotApplied");
        public static string DeleteTitle => Loc.T("AdminUi_Garage_DeleteTitle");
        /// <summary>
        /// DeleteTitle, DeleteText, DeleteButton and DeleteReason are four separate keys, so each
        /// piece of the delete confirmation can be worded on its own.
        /// </summary>
        public static string DeleteText => Loc.T("AdminUi_Garage_DeleteText");
        public static string DeleteButton => Loc.T("AdminUi_Garage_DeleteButton");
        public static string DeleteReason => Loc.T("AdminUi_Garage_DeleteReason");
        public static string Deleted => Loc.T("AdminUi_Garage_Deleted");
        public static string Danger => Loc.T("AdminUi_Garage_Danger");
        public static string NoDinos => Loc.T("AdminUi_Garage_NoDinos");
        public static string NoDinosHint => Loc.T("AdminUi_Garage_NoDinosHint");
        public static string FrailNote => Loc.T("AdminUi_Garage_FrailNote");
        public static string ElderRequiredNote => Loc.T("AdminUi_Garage_ElderRequiredNote");
        public static string ElderRequired => Loc.T("AdminUi_Garage_ElderRequired");
        public static string AddConfirmTitle => Loc.T("AdminUi_Garage_AddConfirmTitle");
        public static string AddConfirmText => Loc.T("AdminUi_Garage_AddConfirmText");
    }

    /// <summary>
    /// Every member here is a plain Loc.T property under the "AdminUi_Messages_" segment; none
    /// takes an argument, so any count or name shown with these texts is added outside this class.
    /// </summary>
    internal static class MessageTexts
    {
        public static string Title => Loc.T("AdminUi_Messages_Title");
        public static string Subtitle => Loc.T("AdminUi_Messages_Subtitle");
        public static string Search => Loc.T("AdminUi_Messages_Search");
        public static string NobodyOnline => Loc.T("AdminUi_Messages_NobodyOnline");
        public static string NoMatch => Loc.T("AdminUi_Messages_NoMatch");
        public static string Recipients => Loc.T("AdminUi_Messages_Recipients");
        public static string Body => Loc.T("AdminUi_Messages_Body");
        /// <summary>
        /// Counter is read through Loc.T with no argument, so any number shown next to it is not
        /// passed in here.
        /// </summary>
        public static string Counter => Loc.T("AdminUi_Messages_Counter");
        public static string Send => Loc.T("AdminUi_Messages_Send");
        public static string ConfirmTitle => Loc.T("AdminUi_Messages_ConfirmTitle");
        public static string ConfirmText => Loc.T("AdminUi_Messages_ConfirmText");
        public static string Sent => Loc.T("AdminUi_Messages_Sent");
        public static string NotInHistory => Loc.T("AdminUi_Messages_NotInHistory");
        public static string Wait => Loc.T("AdminUi_Messages_Wait");
        public static string History => Loc.T("AdminUi_Messages_History");
        public static string NothingSent => Loc.T("AdminUi_Messages_NothingSent");
        public static string Read => Loc.T("AdminUi_Messages_Read");
        public static string Unread => Loc.T("AdminUi_Messages_Unread");
        public static string From => Loc.T("AdminUi_Messages_From");
        public static string Online => Loc.T("AdminUi_Messages_Online");
        public static string Offline => Loc.T("AdminUi_Messages_Offline");
        public static string OfflineNote => Loc.T("AdminUi_Messages_OfflineNote");
        public static string OverlayActive => Loc.T("AdminUi_Messages_OverlayActive");
        public static string WithoutOverlay => Loc.T("AdminUi_Messages_WithoutOverlay");
        /// <summary>
        /// WithoutOverlay and WithoutOverlayMany are two fixed keys rather than one Loc.Plural
        /// call, so the caller picks between them.
        /// </summary>
        public static string WithoutOverlayMany => Loc.T("AdminUi_Messages_WithoutOverlayMany");
        public static string ErrorNoPermission => Loc.T("AdminUi_Messages_ErrorNoPermission");
        public static string ErrorNotOnServer => Loc.T("AdminUi_Messages_ErrorNotOnServer");
        public static string ErrorInvalid => Loc.T("AdminUi_Messages_ErrorInvalid");
        /// <summary>
        /// The Error* keys are separate per case (no permission, not on server, invalid, not
        /// delivered, session, unexpected), so each outcome gets its own message.
        /// </summary>
        public static string ErrorNotDelivered => Loc.T("AdminUi_Messages_ErrorNotDelivered");
        public static string ErrorSession => Loc.T("AdminUi_Messages_ErrorSession");
        public static string ErrorUnexpected => Loc.T("AdminUi_Messages_ErrorUnexpected");
        public static string SentButUnconfirmed => Loc.T("AdminUi_Messages_SentButUnconfirmed");
        public static string TechnicalDetails => Loc.T("AdminUi_Messages_TechnicalDetails");
    }

    /// <summary>
    /// The class is named RolePolicyTexts, but its keys use the shorter segment "Roles", for
    /// example ColRole reads "AdminUi_Roles_ColRole".
    /// </summary>
    internal static class RolePolicyTexts
    {
        public static string Title => Loc.T("AdminUi_Roles_Title");
        public static string Subtitle => Loc.T("AdminUi_Roles_Subtitle");
        public static string RestrictOnly => Loc.T("AdminUi_Roles_RestrictOnly");
        public static string AldaDexBoundary => Loc.T("AdminUi_Roles_AldaDexBoundary");
        public static string NoRoles => Loc.T("AdminUi_Roles_NoRoles");
        public static string NoRolesText => Loc.T("AdminUi_Roles_NoRolesText");
        public static string ColRole => Loc.T("AdminUi_Roles_ColRole");
        public static string ColMembers => Loc.T("AdminUi_Roles_ColMembers");
        public static string ColStatus => Loc.T("AdminUi_Roles_ColStatus");
        public static string StatusActive => Loc.T("AdminUi_Roles_StatusActive");
        public static string StatusDisabled => Loc.T("AdminUi_Roles_StatusDisabled");
        public static string StatusNone => Loc.T("AdminUi_Roles_StatusNone");
        public static string StatusRemoved => Loc.T("AdminUi_Roles_StatusRemoved");
        public static string Enabled => Loc.T("AdminUi_Roles_Enabled");
        public static string RemovedWarning => Loc.T("AdminUi_Roles_RemovedWarning");
        public static string DeletePolicy => Loc.T("AdminUi_Roles_DeletePolicy");
        public static string Presets => Loc.T("AdminUi_Roles_Presets");
        public static string Search => Loc.T("AdminUi_Roles_Search");
        public static string AldaDexDenies => Loc.T("AdminUi_Roles_AldaDexDenies");
        public static string OwnerOnly => Loc.T("AdminUi_Roles_OwnerOnly");
        public static string ParentOff => Loc.T("AdminUi_Roles_ParentOff");
        public static string Preview => Loc.T("AdminUi_Roles_Preview");
        public static string PreviewDisabled => Loc.T("AdminUi_Roles_PreviewDisabled");
        public static string PreviewTabs => Loc.T("AdminUi_Roles_PreviewTabs");
        public static string PreviewNoTabs => Loc.T("AdminUi_Roles_PreviewNoTabs");
        public static string PreviewActions => Loc.T("AdminUi_Roles_PreviewActions");
        public static string RolePermsNote => Loc.T("AdminUi_Roles_RolePermsNote");
        /// <summary>
        /// Like GarageTexts.Save, this reads AdminText.Save, so the garage and role panels share
        /// one Save label that comes from a single property.
        /// </summary>
        public static string Save => AdminText.Save;
        public static string Discard => Loc.T("AdminUi_Roles_Discard");
        public static string Saved => Loc.T("AdminUi_Roles_Saved");
        public static string Unsaved => Loc.T("AdminUi_Roles_Unsaved");
        public static string DiscardTitle => Loc.T("AdminUi_Roles_DiscardTitle");
        public static string DiscardText => Loc.T("AdminUi_Roles_DiscardText");
        public static string DeleteTitle => Loc.T("AdminUi_Roles_DeleteTitle");
        public static string DeleteText => Loc.T("AdminUi_Roles_DeleteText");

        /// <summary>
        /// The only member here that takes a count; n goes to Loc.Plural with the key, for example
        /// Members(3) passes "AdminUi_Roles_Members" and 3.
        /// </summary>
        public static string Members(int n) => Loc.Plural("AdminUi_Roles_Members", n);
    }

    /// <summary>
    /// Private, unlike its sibling classes, so these texts can be read only inside
    /// AdminPanelWindow; its keys use the shortened segment "PanelVis".
    /// </summary>
    private static class PanelVisibilityTexts
    {
        public static string Title => Loc.T("AdminUi_PanelVis_Title");
        public static string Subtitle => Loc.T("AdminUi_PanelVis_Subtitle");
    }

    /// <summary>
    /// Holds only a navigation label and a subtitle, read from "AdminUi_Voice_Nav" and
    /// "AdminUi_Voice_Subtitle".
    /// </summary>
    internal static class VoiceTexts
    {
        public static string Nav => Loc.T("AdminUi_Voice_Nav");
        public static string Subtitle => Loc.T("AdminUi_Voice_Subtitle");
    }

    internal static partial class WeatherTexts
    {
        /// <summary>
        /// Keys follow the "AdminUi_Weather_" pattern; Up, Down, Remove and AddStep sit beside
        /// Step, Hold, Transition and Chance as fixed labels with no arguments.
        /// </summary>
        public static string LoopTitle => Loc.T("AdminUi_Weather_LoopTitle");
        public static string LoopHint => Loc.T("AdminUi_Weather_LoopHint");
        public static string Enabled => Loc.T("AdminUi_Weather_Enabled");
        public static string EnabledHint => Loc.T("AdminUi_Weather_EnabledHint");
        public static string Loop => Loc.T("AdminUi_Weather_Loop");
        public static string LoopSwitchHint => Loc.T("AdminUi_Weather_LoopSwitchHint");
        public static string Step => Loc.T("AdminUi_Weather_Step");
        public static string Preset => Loc.T("AdminUi_Weather_Preset");
        public static string PickPreset => Loc.T("AdminUi_Weather_PickPreset");
        public static string Hold => Loc.T("AdminUi_Weather_Hold");
        public static string Transition => Loc.T("AdminUi_Weather_Transition");
        public static string Chance => Loc.T("AdminUi_Weather_Chance");
        public static string Up => Loc.T("AdminUi_Weather_Up");
        public static string Down => Loc.T("AdminUi_Weather_Down");
        public static string Remove => Loc.T("AdminUi_Weather_Remove");
        public static string AddStep => Loc.T("AdminUi_Weather_AddStep");
        public static string NoSteps => Loc.T("AdminUi_Weather_NoSteps");
        /// <summary>
        /// Discard has its own weather key rather than sharing one with GarageTexts.Discard or
        /// RolePolicyTexts.Discard, so each panel's wording can differ.
        /// </summary>
        public static string Discard => Loc.T("AdminUi_Weather_Discard");
    }
}
