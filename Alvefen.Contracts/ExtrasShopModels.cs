/*
 * Holds the language-neutral purchase protocol for the extras shop: a per-species rule whose
 * limits, cooldown and price fields are all optional, a per-category offer setting with a default
 * availability, and stable reason codes. ExtrasReason.Text turns a reason code into the German
 * line shown in the overlay, so codes travel as plain strings and get their text only when
 * displayed.
 */
namespace Alvefen.Contracts
{
    // ------------------------------------------------------------------
    // Extras-Shop: Kauf-Protokoll — sprachunabhaengig.
    // ------------------------------------------------------------------

    /// <summary>Spezies-Regel eines Owners.</summary>
    public sealed record ExtrasSpeciesRuleDto(
        string SpeciesKey,
        SpeciesAvailability Availability,
        int? MaxUses = null,
        int? WindowHours = null,
        int? CooldownSeconds = null,
        ExtrasPriceMode? PriceMode = null,
        int? PriceValue = null);

    /// <summary>Angebot je Kategorie — Owner-Verwaltung.</summary>
    public sealed record ExtrasOfferSettingDto(
        bool Active,
        SpeciesAvailability DefaultAvailability,
        string Description);

    /// <summary>
    /// Stabile Reason-Codes fuer Extras-Kaeufe (Shop-Protokoll, sprachunabhaengig).
    /// </summary>
    public static class ExtrasReason
    {
        /// <summary>
        /// These values are the codes sent in the shop protocol. Text matches on these constants,
        /// so a new code needs its own case there, or it shows the generic fallback "Kauf nicht
        /// möglich." Renaming a value changes the code that gets sent.
        /// </summary>
        public const string NotOffered = "extras_not_offered";          // Kategorie inaktiv
        public const string SpeciesBlocked = "extras_species_blocked";  // Spezies nicht freigegeben
        public const string NoDino = "extras_no_dino";                  // kein aktiver Dino
        public const string Offline = "extras_offline";                 // Spieler nicht online
        public const string AlreadyGrown = "extras_already_grown";      // Dino zu gross
        public const string UsageLimit = "extras_usage_limit";          // Nutzungslimit
        public const string Cooldown = "extras_cooldown";               // Wartezeit aktiv
        public const string DailyLimit = "extras_daily_limit";          // Tageslimit
        public const string NotEnoughCoins = "extras_not_enough_coins";
        /// <summary>
        /// This is the only code here without the extras_ prefix, so a check on that prefix alone
        /// would miss it.
        /// </summary>
        public const string NotLicensed = "feature_not_licensed";
        public const string WebsiteLogin = "extras_website_login";      // Overlay nicht mit AldaDex-Konto verbunden
        public const string Busy = "extras_busy";                       // Kauf laeuft bereits
        /// <summary>
        /// Its overlay text tells the player that no coins were charged or that they were refunded,
        /// so it fits only outcomes where that is true.
        /// </summary>
        public const string GameFailed = "extras_game_failed";          // Game-Aktion fehlgeschlagen
        public const string Unavailable = "extras_unavailable";         // Shop nicht erreichbar

        /// <summary>Deutsche Zeile fuers Overlay.</summary>
        public static string Text(string code) => code switch
        {
            NotOffered => "Angebot aktuell nicht verfügbar.",
            SpeciesBlocked => "Für deinen Dino nicht verfügbar.",
            NoDino => "Kein aktiver Dino.",
            Offline => "Spieler nicht online.",
            AlreadyGrown => "Dein Dino ist dafür schon zu groß.",
            UsageLimit => "Nutzungslimit erreicht.",
            Cooldown => "Cooldown aktiv.",
            DailyLimit => "Tageslimit erreicht.",
            NotEnoughCoins => "Nicht genügend Coins.",
            NotLicensed => "Für diesen Server nicht freigeschaltet.",
            WebsiteLogin => "Bitte zuerst im Overlay mit der AldaDex-Website verbinden (Einstellungen › Konto).",
            Busy => "Ein Kauf läuft bereits.",
            GameFailed => "Game-Aktion konnte nicht ausgeführt werden. Deine Coins wurden nicht abgebucht bzw. erstattet.",
            Unavailable => "Extras-Shop ist gerade nicht erreichbar.",
            _ => "Kauf nicht möglich."
        };
    }
}
