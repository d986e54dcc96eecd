/*
 * Supplies localized display text and small display rules for the admin panel's restore and extras
 * views, along with private records and a list-row view model. Almost every text member is an
 * expression-bodied property that calls Loc.T on each read, so the text follows whatever language
 * Loc serves at that moment and nothing is cached. RestoreTexts also turns restore status strings
 * into labels and badge kinds, decides whether a restore may start, and turns death-cause codes
 * into labels. PlayerRow wraps one player DTO and works out the name, initial, character line and
 * online/overlay presentation a list row binds to.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    /// <summary>
    /// Each property here looks up its key again on every read, so callers may keep a reference to
    /// the class and still get the current language.
    /// </summary>
    internal static class RestoreTexts
    {
        /// <summary>
        /// This is a compile-time constant with one {0} placeholder, and it bypasses Loc, so it
        /// reads the same whatever the UI language is.
        /// </summary>
        public const string Reason = "Alvefen: Wiederherstellung nach Tod am {0}";

        public static string Title => Loc.T("AdminUi_Restore_Title");
        public static string Subtitle => Loc.T("AdminUi_Restore_Subtitle");
        public static string Loading => Loc.T("AdminUi_Restore_Loading");
        public static string LoadFailed => Loc.T("AdminUi_Restore_LoadFailed");
        public static string None => Loc.T("AdminUi_Restore_None");
        public static string GarageOnly => Loc.T("AdminUi_Restore_GarageOnly");
        public static string HasLiveDino => Loc.T("AdminUi_Restore_HasLiveDino");
        public static string NoPermission => Loc.T("AdminUi_Restore_NoPermission");
        public static string Details => Loc.T("AdminUi_Restore_Details");
        public static string HideDetails => Loc.T("AdminUi_Restore_HideDetails");
        public static string Restore => Loc.T("AdminUi_Restore_Restore");
        public static string Species => Loc.T("AdminUi_Restore_Species");
        public static string Growth => Loc.T("AdminUi_Restore_Growth");
        public static string Gender => Loc.T("AdminUi_Restore_Gender");
        public static string Mutations => Loc.T("AdminUi_Restore_Mutations");
        public static string MutationsUnknown => Loc.T("AdminUi_Restore_MutationsUnknown");
        public static string Elder => Loc.T("AdminUi_Restore_Elder");
        public static string ElderPrime => Loc.T("AdminUi_Restore_ElderPrime");
        public static string ElderUnknown => Loc.T("AdminUi_Restore_ElderUnknown");
        public static string ElderNone => Loc.T("AdminUi_Restore_ElderNone");
        public static string PrimeEligible => Loc.T("AdminUi_Restore_PrimeEligible");
        public static string PrimeInfo => Loc.T("AdminUi_Restore_PrimeInfo");
        public static string Died => Loc.T("AdminUi_Restore_Died");
        public static string Cause => Loc.T("AdminUi_Restore_Cause");
        public static string Source => Loc.T("AdminUi_Restore_Source");
        public static string SourceOverlay => Loc.T("AdminUi_Restore_SourceOverlay");
        public static string SourcePlayers => Loc.T("AdminUi_Restore_SourcePlayers");
        public static string Status => Loc.T("AdminUi_Restore_Status");
        public static string NotRestorable => Loc.T("AdminUi_Restore_NotRestorable");
        public static string Unknown => Loc.T("AdminUi_Restore_Unknown");
        public static string GenderRequired => Loc.T("AdminUi_Restore_GenderRequired");
        public static string ElderRequired => Loc.T("AdminUi_Restore_ElderRequired");
        public static string ConfirmTitle => Loc.T("AdminUi_Restore_ConfirmTitle");

        /// <summary>
        /// The caller's five values go to Loc.F in order, followed by NotRestorable as a sixth
        /// argument, so the localized template can name the not-restorable text without every
        /// caller supplying it.
        /// </summary>
        public static string ConfirmText(object summary, object gender, object elder, object player, object mutationNote)
            => Loc.F("AdminUi_Restore_ConfirmText", summary, gender, elder, player, mutationNote, NotRestorable);

        /// <summary>
        /// The leading newline makes this note start on a line of its own wherever it is
        /// concatenated or inserted.
        /// </summary>
        public static string ConfirmMutationsUnknown => "\n" + Loc.T("AdminUi_Restore_ConfirmMutationsUnknown");
        public static string ConfirmButton => Loc.T("AdminUi_Restore_ConfirmButton");
        public static string Running => Loc.T("AdminUi_Restore_Running");
        public static string Restored => Loc.T("AdminUi_Restore_Restored");
        public static string AlreadyRestored => Loc.T("AdminUi_Restore_AlreadyRestored");
        public static string CatalogMissing => Loc.T("AdminUi_Restore_CatalogMissing");
        public static string SpeciesNotOffered => Loc.T("AdminUi_Restore_SpeciesNotOffered");
        public static string MutationNotOffered => Loc.T("AdminUi_Restore_MutationNotOffered");
        public static string GroupOverflow => Loc.T("AdminUi_Restore_GroupOverflow");
        public static string RestoreAgain => Loc.T("AdminUi_Restore_RestoreAgain");
        public static string RestoreAgainTitle => Loc.T("AdminUi_Restore_RestoreAgainTitle");
        public static string RestoreAgainQuestion => Loc.T("AdminUi_Restore_RestoreAgainQuestion");
        public static string PartialHint => Loc.T("AdminUi_Restore_PartialHint");
        public static string GroupsComplete => Loc.T("AdminUi_Restore_GroupsComplete");
        public static string GroupsIncomplete => Loc.T("AdminUi_Restore_GroupsIncomplete");
        public static string StageInfo => Loc.T("AdminUi_Restore_StageInfo");

        /// <summary>
        /// Matching is exact and case-sensitive. The five known statuses get localized labels, and
        /// null or "" gets Unknown. Any other value is shown as it stands: "restored" in lower
        /// case, or an unexpected "Queued", comes back unchanged instead of translated.
        /// </summary>
        public static string StatusLabel(string status) => status switch
        {
            "Available" => Loc.T("AdminUi_Restore_StatusAvailable"),
            "Restoring" => Loc.T("AdminUi_Restore_StatusRestoring"),
            "Restored" => Loc.T("AdminUi_Restore_StatusRestored"),
            "Failed" => Loc.T("AdminUi_Restore_StatusFailed"),
            "Partial" => Loc.T("AdminUi_Restore_StatusPartial"),
            "" or null => Unknown,
            _ => status
        };

        /// <summary>
        /// Only Restored, Failed, Partial and Restoring get a coloured badge. Available, null,
        /// empty and any unrecognized status all fall to Neutral, so an Available row looks the
        /// same as an unknown one.
        /// </summary>
        public static BadgeKind StatusBadgeKind(string status) => status switch
        {
            "Restored" => BadgeKind.Enabled,
            "Failed" => BadgeKind.Danger,
            "Partial" or "Restoring" => BadgeKind.Warning,
            _ => BadgeKind.Neutral
        };

        /// <summary>
        /// A restore may start only from Available or a previous Failed. Partial, Restoring,
        /// Restored, null and any other spelling return false, so a partial restore cannot be
        /// restarted through this check.
        /// </summary>
        public static bool CanStart(string status)
            => status == "Available"
                || status == "Failed";

        /// <summary>
        /// Cases are tried top to bottom, with null and empty checked first. The three inferred
        /// codes and "environment" have their own keys. Any other non-empty value, including an
        /// unrecognized "inferred:..." code, is inserted as an argument into the killfeed template
        /// instead of being shown as raw text.
        /// </summary>
        public static string CauseLabel(string cause) => cause switch
        {
            "" or null => Unknown,
            "inferred:character-gone" => Loc.T("AdminUi_Restore_CauseCharacterGone"),
            "inferred:species-changed" => Loc.T("AdminUi_Restore_CauseSpeciesChanged"),
            "inferred:growth-dropped" => Loc.T("AdminUi_Restore_CauseGrowthDropped"),
            "environment" => Loc.T("AdminUi_Restore_CauseEnvironment"),
            _ => Loc.F("AdminUi_Restore_CauseKillfeed", cause)
        };
    }

    internal static partial class ExtrasTexts
    {
        /// <summary>
        /// This half of the partial class holds only lookups. Like RestoreTexts, each read calls
        /// Loc.T again.
        /// </summary>
        public static string Title => Loc.T("AdminUi_Extras_Title");
        public static string Subtitle => Loc.T("AdminUi_Extras_Subtitle");
        public static string Bypass => Loc.T("AdminUi_Extras_Bypass");
        public static string SurchargeOff => Loc.T("AdminUi_Extras_SurchargeOff");
        /// <summary>
        /// The leading space lets this text be appended directly after another label without the
        /// caller adding a separator.
        /// </summary>
        public static string SurchargeInactive => " " + Loc.T("AdminUi_Extras_SurchargeInactive");
        public static string ReadOnly => Loc.T("AdminUi_Extras_ReadOnly");
        public static string NoMirrorTitle => Loc.T("AdminUi_Extras_NoMirrorTitle");
        public static string NoMirrorText => Loc.T("AdminUi_Extras_NoMirrorText");
        public static string Growth => Loc.T("AdminUi_Extras_Growth");
        public static string Carcass => Loc.T("AdminUi_Extras_Carcass");
        public static string NotLicensed => Loc.T("AdminUi_Extras_NotLicensed");
        public static string Edit => Loc.T("AdminUi_Extras_Edit");
        public static string Back => Loc.T("AdminUi_Extras_Back");
        public static string Orphaned => Loc.T("AdminUi_Extras_Orphaned");
        public static string OrphanedText => Loc.T("AdminUi_Extras_OrphanedText");
        public static string AldaDexOff => Loc.T("AdminUi_Extras_AldaDexOff");
        public static string Active => Loc.T("AdminUi_Extras_Active");
        public static string Inactive => Loc.T("AdminUi_Extras_Inactive");
        public static string BaseCaption => Loc.T("AdminUi_Extras_BaseCaption");
        public static string SettingsCaption => Loc.T("AdminUi_Extras_SettingsCaption");
        public static string RulesCaption => Loc.T("AdminUi_Extras_RulesCaption");
        public static string PreviewCaption => Loc.T("AdminUi_Extras_PreviewCaption");
        public static string BulkCaption => Loc.T("AdminUi_Extras_BulkCaption");
        public static string BulkLimitsCaption => Loc.T("AdminUi_Extras_BulkLimitsCaption");
        public static string BulkLimitsApply => Loc.T("AdminUi_Extras_BulkLimitsApply");
        public static string BulkLimitsHint => Loc.T("AdminUi_Extras_BulkLimitsHint");
        public static string Allowed => Loc.T("AdminUi_Extras_Allowed");
        public static string Blocked => Loc.T("AdminUi_Extras_Blocked");
        public static string Inherit => Loc.T("AdminUi_Extras_Inherit");
        public static string SaveSettings => Loc.T("AdminUi_Extras_SaveSettings");
        public static string SaveRule => Loc.T("AdminUi_Extras_SaveRule");
        public static string Remove => Loc.T("AdminUi_Extras_Remove");
    }

    // Shrink = Senken auf %.
    private sealed partial record PendingVitalsRefill(
        string SteamId, CharacterDto Before, double TargetPercent, string Reason, bool Shrink, bool CanAlign);

    // ---- View-Modelle ----
    private sealed record PlayerBundle(
        OverlayAdminPlayerDto Detail,
        OverlayAdminPlayerPositionDto Position,
        GarageResponseDto Garage,
        WalletResponseDto Wallet,
        DateTimeOffset At);

    /// <summary>
    /// Every property is computed when it is read, from the wrapped DTO and, for OverlayLine, the
    /// current clock. A bound view shows new values only when the row is replaced or the binding is
    /// re-read, because the record raises no change notifications.
    /// </summary>
    public sealed record PlayerRow(OverlayAdminPlayerDto Player) {
        /// <summary>
        /// Null, empty or whitespace-only names fall back to the SteamId, and Initial is derived
        /// from this result, so it follows the same fallback.
        /// </summary>
        public string Name => string.IsNullOrWhiteSpace(Player.Name) ? Player.SteamId : Player.Name;
        public string Initial => AdminPanelWindow.InitialOf(Name);
        public string Character {
            get {
                // Without a character the row repeats the SteamId here. With one, Growth is scaled
                // by 100 before formatting, so a growth of 0.75 is passed to PercentText as 75.0.
                var ch = Player.Character;
                return ch == null
                    ? Player.SteamId
                    : ch.Species + " · " + AdminPanelWindow.PercentText(ch.Growth * 100.0);
            }
        }
        public string Status => Player.Online ? AdminText.Online : AdminText.Offline;
        public Brush StatusBrush => Player.Online ? Brushes.MediumAquamarine : Brushes.SlateGray;
        public string OverlayLine => AdminOverlayPresenceText.ListLine(Player.Overlay, DateTimeOffset.UtcNow);
        /// <summary>
        /// Visibility depends only on whether overlay data exists. Whether it counts as active is
        /// decided separately by IsActive for the brush, so a present but inactive overlay is
        /// visible and drawn in SlateGray.
        /// </summary>
        public Visibility OverlayVisibility => Player.Overlay != null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Active overlays get the same MediumAquamarine as online players, and inactive ones the
        /// same SlateGray as offline players, matching StatusBrush.
        /// </summary>
        public Brush OverlayBrush => AdminOverlayPresenceText.IsActive(Player.Overlay)
            ? Brushes.MediumAquamarine
            : Brushes.SlateGray;
    }
}
