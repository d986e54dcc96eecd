/*
 * Keeps overlay settings in one JSON file and the login session in a second JSON file, both in the
 * edition's data directory. On construction, if no settings file exists yet, it is seeded once
 * from an earlier install. A non-beta edition copies the legacy file as is. A dev-beta edition
 * copies the stable edition's file minus BetaImportDroppedKeys. Load reads the settings, overlays
 * the fields from the session file and normalizes the result. Save normalizes, writes the settings
 * and writes the session file only when a token is set. Both paths share Normalize, which bounds
 * numbers and canonicalizes hotkeys and lists.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Alvefen.Overlay;
using Alvefen.Overlay.Models;
using Alvefen.Overlay.Preferences;
using Alvefen.Overlay.StatusHud;
using Microsoft.Win32;
using Alvefen.Overlay.UpdateCore;

namespace Alvefen.Overlay.Services;

public sealed class SettingsStore
{
    /// <summary>Keys, die beim Erstkopieren der Stable-Einstellungen in die Beta nicht übernommen werden.</summary>
    public static readonly string[] BetaImportDroppedKeys = new[]
    {
        "SessionToken",
        "LastAutoUpdateVersion",
        "LastAutoUpdateBuild",
        "LastAutoUpdateCheck",
    };

    public string AppDir { get; }
    public string SettingsPath { get; }
    public string SessionPath { get; }

    public SettingsStore()
    {
        AppDir = OverlayEdition.OverlayDataDir;
        Directory.CreateDirectory(AppDir);
        SettingsPath = Path.Combine(AppDir, "overlay-settings-native.json");
        SessionPath = Path.Combine(AppDir, "overlay-session.json");
        // This must run after the paths are assigned, because the migration tests and writes
        // SettingsPath.
        MigrateFromMeldevioLegacyIfNeeded();
    }

    private void MigrateFromMeldevioLegacyIfNeeded()
    {
        // An existing settings file is never overwritten, so seeding happens only on an edition's
        // first start.
        if (File.Exists(SettingsPath))
            return;
        try
        {
            var source = InitialSettingsSource(OverlayEdition.Name, AlvefenDataRoots.RoamingAppData);
            if (!File.Exists(source))
                return;

            // File.Copy without overwrite throws if the target appeared in the meantime; the catch
            // below swallows that like any other migration error.
            if (!OverlayEdition.IsDevBeta)
            {
                File.Copy(source, SettingsPath);
            }
            else
            {
                // A source whose root is not a JSON object is skipped entirely. A parse error
                // lands in the catch, leaving no settings file, so Load falls back to defaults.
                if (JsonNode.Parse(File.ReadAllText(source)) is not JsonObject o)
                    return;
                foreach (var key in BetaImportDroppedKeys)
                    o.Remove(key);
                File.WriteAllText(SettingsPath, o.ToJsonString());
            }
        }
        catch
        {
            /* Migration nicht kritisch */
        }
    }

    /// <summary>Quelle beim ersten Kopieren: Stable liest die historische Pfadstruktur ohne Beta-Suffix.</summary>
    public static string InitialSettingsSource(string edition, string roamingAppData)
        => OverlayEdition.IsDevBetaName(edition)
            ? Path.Combine(roamingAppData, OverlayEdition.RootFolderFor("Stable"), "Overlay", "overlay-settings-native.json")
            : Path.Combine(roamingAppData, "Meldevio Legacy Overlay", "overlay-settings-native.json");

    public AppSettings Load()
    {
        // Starting from a fresh instance means a missing, unreadable or null-deserializing file
        // still yields a complete settings object.
        var settings = new AppSettings();
        try
        {
            if (File.Exists(SettingsPath))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
                if (loaded is not null)
                    settings = loaded;
            }
        }
        catch { /* defaults */ }

        // The session file is read in its own try, so a broken settings file does not lose the
        // token, and the reverse holds too.
        try
        {
            if (File.Exists(SessionPath))
            {
                var text = File.ReadAllText(SessionPath).Trim();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(text);
                        if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        {
                            // Properties are applied in order, so token overrides session and
                            // steamID overrides steamId when both are present. A JSON null keeps
                            // the earlier value through ??. A non-string value makes GetString
                            // throw, which falls into the raw-token catch below.
                            if (doc.RootElement.TryGetProperty("session", out var sessionEl))
                                settings.SessionToken = sessionEl.GetString() ?? settings.SessionToken;
                            if (doc.RootElement.TryGetProperty("token", out var tokenEl))
                                settings.SessionToken = tokenEl.GetString() ?? settings.SessionToken;
                            if (doc.RootElement.TryGetProperty("discordId", out var idEl))
                                settings.DiscordUserId = idEl.GetString() ?? settings.DiscordUserId;
                            if (doc.RootElement.TryGetProperty("username", out var userEl))
                                settings.DiscordName = userEl.GetString() ?? settings.DiscordName;
                            if (doc.RootElement.TryGetProperty("avatarUrl", out var avatarEl))
                                settings.AvatarUrl = avatarEl.GetString() ?? settings.AvatarUrl;
                            if (doc.RootElement.TryGetProperty("steamId", out var steamEl))
                                settings.SteamId = steamEl.GetString() ?? settings.SteamId;
                            if (doc.RootElement.TryGetProperty("steamID", out var steamUpperEl))
                                settings.SteamId = steamUpperEl.GetString() ?? settings.SteamId;
                        }
                        else if (doc.RootElement.ValueKind == JsonValueKind.String)
                        {
                            settings.SessionToken = doc.RootElement.GetString() ?? settings.SessionToken;
                        }
                    }
                    catch
                    {
                        // Non-JSON content is taken as a raw token. For example, the text abc123
                        // fails to parse and becomes the token abc123, with any surrounding quotes
                        // trimmed.
                        settings.SessionToken = text.Trim('"');
                    }
                }
            }
        }
        catch { }
        // Renames the retired theme name to its current equivalent before normalization.
        if (settings.OverlayTheme == "Meldevio Neon")
            settings.OverlayTheme = "Alvefen Neon";
        Normalize(settings);
        // This runs after Normalize, so StartupKey receives an already canonical layout key
        // together with LayoutModeChosen.
        settings.LayoutMode = OverlayLayout.StartupKey(settings.LayoutMode, settings.LayoutModeChosen);
        // Alte Widget-IDs aus den Layouts entfernen.
        settings.WidgetLayouts.Remove("vitals");
        settings.WidgetLayouts.Remove("nutrients");
        return settings;
    }

    public void Save(AppSettings settings)
    {
        try
        {
            SaveCore(settings);
            OverlayRuntimeLog.Live("settings-save", "ok");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught. The read-only check only adds a hint to the
            // log line, and any other exception type propagates to the caller.
            var readOnly = File.Exists(SettingsPath)
                           && (File.GetAttributes(SettingsPath) & FileAttributes.ReadOnly) != 0;
            OverlayRuntimeLog.Live("settings-save",
                $"failed {ex.GetType().Name}{(readOnly ? " (Datei ist schreibgeschützt)" : "")}");
        }
    }

    private void SaveCore(AppSettings settings)
    {
        Directory.CreateDirectory(AppDir);
        // Normalizing again on save bounds values changed since Load before they reach disk.
        Normalize(settings);
        HotkeyProfiles.StoreActive(settings);
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);

        // With an empty token the existing session file is left as it is; only ClearSession
        // deletes it.
        if (!string.IsNullOrWhiteSpace(settings.SessionToken))
        {
            // The token is written under both session and token, the two keys Load accepts for it.
            var session = JsonSerializer.Serialize(new
            {
                session = settings.SessionToken,
                token = settings.SessionToken,
                discordId = settings.DiscordUserId,
                username = settings.DiscordName,
                avatarUrl = settings.AvatarUrl,
                steamId = settings.SteamId,
            }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SessionPath, session);
        }
    }

    internal static void Normalize(AppSettings settings)
    {
        // NaN and infinities become the fallback; finite values pass unchanged.
        static double Finite(double value, double fallback)
            => double.IsFinite(value) ? value : fallback;

        // Non-finite values are replaced first and then clamped. For example, PanelOpacity NaN
        // gives 0.96, 0.1 gives 0.25 and 3 gives 1.
        static double Range(double value, double fallback, double min, double max)
            => Math.Clamp(Finite(value, fallback), min, max);

        settings.PanelOpacity = Range(settings.PanelOpacity, 0.96, 0.25, 1d);

        settings.TabHotkeys = HotkeyProfiles.NormalizeTabs(settings.TabHotkeys);
        settings.AdminHotkey = HotkeyRules.EffectiveAdmin(settings.AdminHotkey);
        // A chord that does not parse becomes an empty string rather than keeping the raw text.
        settings.PlayerWheelHotkey = HotkeyChord.Parse(settings.PlayerWheelHotkey)?.Canonical ?? "";
        settings.AdminWheelHotkey = HotkeyChord.Parse(settings.AdminWheelHotkey)?.Canonical ?? "";
        settings.WydalaniePoopHotkey = HotkeyChord.Parse(settings.WydalaniePoopHotkey)?.Canonical ?? "";
        settings.WydalanieStopHotkey = HotkeyChord.Parse(settings.WydalanieStopHotkey)?.Canonical ?? "";
        settings.ActionWheel = ActionWheelRules.Normalize(settings.ActionWheel);
        settings.AdminWheel = ActionWheelRules.Normalize(settings.AdminWheel);
        // Drops entries with blank keys or null profiles, and a null dictionary becomes empty. The
        // rebuilt dictionary compares keys ordinally, so they are case-sensitive.
        settings.HotkeyProfiles = (settings.HotkeyProfiles ?? new())
            .Where(p => p.Value is not null && !string.IsNullOrWhiteSpace(p.Key))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        settings.DiscordLinkOfferedFor ??= [];
        settings.NotificationHistory = NotificationCenter.NormalizeHistory(
            settings.NotificationHistory, DateTimeOffset.UtcNow);
        // A null list becomes empty, unknown categories are removed and duplicates collapse to one
        // entry.
        settings.NotificationDisabledCategories = (settings.NotificationDisabledCategories ?? [])
            .Where(NotificationCenter.IsKnownCategory)
            .Distinct()
            .ToList();
        settings.MiniMapLeft = Finite(settings.MiniMapLeft, -1);
        settings.MiniMapTop = Finite(settings.MiniMapTop, -1);
        settings.MiniMapSize = Range(settings.MiniMapSize, 300, 180, 600);
        settings.MiniMapOpacity = Range(settings.MiniMapOpacity, 1, 0.30, 1);
        settings.WindowLeft = Finite(settings.WindowLeft, 20);
        settings.WindowTop = Finite(settings.WindowTop, 20);
        // Width is held to 720–7680 and height to 480–4320. For example, a stored width of 500
        // becomes 720, and NaN becomes the compact default width.
        settings.WindowWidth = Range(settings.WindowWidth, OverlayShellLayout.Compact.DefaultWidth, 720, 7680);
        settings.WindowHeight = Range(settings.WindowHeight, OverlayShellLayout.Compact.DefaultHeight, 480, 4320);
        settings.LayoutMode = OverlayLayout.Key(OverlayLayout.Parse(settings.LayoutMode));
        settings.ExpandedBackgroundIntensity = ExpandedBackdrop.Clamp(settings.ExpandedBackgroundIntensity);
        settings.ExpandedWindowLeft = Finite(settings.ExpandedWindowLeft, 20);
        settings.ExpandedWindowTop = Finite(settings.ExpandedWindowTop, 20);
        settings.ExpandedWindowWidth = Range(settings.ExpandedWindowWidth, OverlayShellLayout.Expanded.DefaultWidth, 720, 7680);
        settings.ExpandedWindowHeight = Range(settings.ExpandedWindowHeight, OverlayShellLayout.Expanded.DefaultHeight, 480, 4320);
        // An integer clamp, so a stored 0 becomes 5 and 1000 becomes 180.
        settings.AutoUpdateCheckMinutes = Math.Clamp(settings.AutoUpdateCheckMinutes, 5, 180);
        settings.StatusHudSize = StatusHudLayout.NormalizeSize(settings.StatusHudSize);
        // The items are rebuilt under lower-cased keys, skipping unknown keys and null states.
        // When two stored keys differ only in case, the later one overwrites the earlier. Offsets
        // are clamped to ±4000.
        var items = new Dictionary<string, StatusHudItemState>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in settings.StatusHudItems ?? new())
        {
            var key = item.Key;
            var state = item.Value;
            if (!StatusHudItems.IsKnown(key?.ToLowerInvariant()) || state is null)
                continue;
            items[key!.ToLowerInvariant()] = new StatusHudItemState
            {
                Visible = state.Visible,
                X = Range(state.X, 0, -4000, 4000),
                Y = Range(state.Y, 0, -4000, 4000),
            };
        }
        settings.StatusHudItems = items;
        settings.DinoRenderMode = PerformanceProfiles.NormalizeRenderMode(settings.DinoRenderMode);
        settings.Dino3DFps = PerformanceProfiles.NormalizeFps(settings.Dino3DFps);
        settings.UiAnimations = PerformanceProfiles.NormalizeAnimations(settings.UiAnimations);
        settings.PerformanceProfile = PerformanceProfiles.NormalizeProfile(settings.PerformanceProfile);
        // Any profile other than custom is replaced by whatever Detect returns for the current
        // performance values; custom is kept as stored.
        if (settings.PerformanceProfile != "custom")
            settings.PerformanceProfile = PerformanceProfiles.Detect(settings.GetPerformanceValues());
        // A null map becomes an empty case-insensitive dictionary, which the Remove calls in Load
        // rely on after Normalize.
        settings.WidgetLayouts ??= new(StringComparer.OrdinalIgnoreCase);
        foreach (var layout in settings.WidgetLayouts.Values)
        {
            layout.X = Finite(layout.X, -1);
            layout.Y = Finite(layout.Y, -1);
            // Width and height are held to 0–900, and NaN becomes 0; opacity is held to 0.30–1.
            layout.Width = Range(layout.Width, 0, 0, 900);
            layout.Height = Range(layout.Height, 0, 0, 900);
            layout.Opacity = Range(layout.Opacity, 1, 0.30, 1);
        }
    }

    public void ClearSession()
    {
        // Failures to delete are swallowed, and the settings file is not touched.
        try
        {
            if (File.Exists(SessionPath))
                File.Delete(SessionPath);
        }
        catch
        {
        }
    }
}
