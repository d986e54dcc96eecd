/*
 * Supplies the admin panel's weather strings by looking up localization keys through Loc.T on each
 * read, and reuses the shared save label from AdminText.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Alvefen.Overlay.Map;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.AldaDexAdmin;

namespace Alvefen.Overlay;

public partial class AdminPanelWindow : Window
{
    internal static partial class WeatherTexts
    {
        /// <summary>
        /// Points at the shared save label instead of a weather-specific key, so it follows any
        /// change to AdminText.Save.
        /// </summary>
        public static string Save => AdminText.Save;
        /// <summary>
        /// These properties are expression-bodied, so each read looks the key up again instead of
        /// returning a value cached at type initialization.
        /// </summary>
        public static string Unsaved => Loc.T("AdminUi_Weather_Unsaved");
        public static string Saved => Loc.T("AdminUi_Weather_Saved");
        public static string NotApplied => Loc.T("AdminUi_Weather_NotApplied");
        public static string NowTitle => Loc.T("AdminUi_Weather_NowTitle");
        public static string NowHint => Loc.T("AdminUi_Weather_NowHint");
        public static string NowButton => Loc.T("AdminUi_Weather_NowButton");
        /// <summary>
        /// The confirm title and text are separate keys, so each can be translated on its own.
        /// </summary>
        public static string NowConfirmTitle => Loc.T("AdminUi_Weather_NowConfirmTitle");
        public static string NowConfirmText => Loc.T("AdminUi_Weather_NowConfirmText");
        public static string Brightness => Loc.T("AdminUi_Weather_Brightness");
        public static string BrightnessFixed => Loc.T("AdminUi_Weather_BrightnessFixed");
        public static string BrightnessValue => Loc.T("AdminUi_Weather_BrightnessValue");
        public static string BrightnessSaved => Loc.T("AdminUi_Weather_BrightnessSaved");
    }
}
