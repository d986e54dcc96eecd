/*
 * Builds the argument arrays for remote actions that change server settings, and checks the edited
 * values before any array is produced. Each Try method starts with an empty array and returns
 * false at the first failed check. On success it returns true, with args holding the server id
 * first, then a JsonObject payload or ids, and sometimes a node id last. The day-cycle, speciesmix
 * and AI-wipe builders deep-clone a JsonObject read earlier, so keys they don't set pass through
 * unchanged. The parse helpers turn raw comma- or whitespace-separated text into int and string
 * lists, and the allowed values come from AldaDexAdminKnownValues.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Linq;
using System.Text.RegularExpressions;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Arg-object builders and validation for the destructive (server-mutating)
/// remote-action slices. Pure functions, no I/O — they return false (leave
/// args empty) on a validation failure, in which case NO command is sent.
/// </summary>
public static class AldaDexAdminServerArgs
{
    /// <summary>
    /// The limit is inclusive: a 200-character message passes and 201 fails. MessageOk treats null
    /// as length 0, so a null message passes.
    /// </summary>
    public const int MaxMessageLength = 200;
    /// <summary>
    /// The limit is inclusive and is checked by AnnouncementRangesOk, where a null title counts as
    /// length 0.
    /// </summary>
    public const int MaxAnnouncementTitleLength = 64;

    /// <summary>
    /// Anchored at both ends, so it matches exactly 17 digits: the fixed seven-digit prefix
    /// followed by ten more. LooksLikeSteamId64 trims the value before matching.
    /// </summary>
    private static readonly Regex SteamId64 = new(
        "^7656119\\d{10}$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts 24-hour H:MM or HH:MM, with hours 0–23 and minutes 00–59. "9:05", "09:05" and
    /// "23:59" match; "24:00" and "9:5" do not.
    /// </summary>
    private static readonly Regex TimeOfDay = new(
        "^([01]?\\d|2[0-3]):[0-5]\\d$", RegexOptions.Compiled);

    /// <summary>Mirrors the target build's looksLikeSteamId64.</summary>
    public static bool LooksLikeSteamId64(string? value) =>
        value is not null && SteamId64.IsMatch(value.Trim());

    // --- JS parsing primitives (parity with target build's parseInt /
    //     splitTrim* helpers) ---

    /// <summary>JS parseInt(text,10) stand-in: leading int, else null.</summary>
    public static int? JsParseInt(string? text)
    {
        // A null input yields null rather than 0, so callers can tell "no number" apart from zero.
        if (text is null) return null;
        // Only the leading optional sign and digit run of the trimmed text is used, and trailing
        // text is ignored. For example, " 42abc" gives "42" and "abc" gives no match.
        var m = Regex.Match(text.Trim(), @"^[+-]?\d+");
        // int.TryParse fails on digit runs beyond the Int32 range, so "99999999999" yields null
        // instead of overflowing.
        return m.Success && int.TryParse(m.Value, out var n) ? n : null;
    }

    /// <summary>The target build's splitTrimPositiveInts.</summary>
    public static IReadOnlyList<int> ParseWarnSeconds(string? text) =>
        (text ?? "").Split(',')
            .Select(JsParseInt)
            .Where(n => n is > 0)
            .Select(n => n!.Value)
            .ToList();

    /// <summary>The target build's splitTrimList.</summary>
    public static IReadOnlyList<string> ParseCommaList(string? text) =>
        (text ?? "").Split(',')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

    /// <summary>splitTrimList with the restore-SteamIds split pattern
    /// /[\s,;]+/.</summary>
    public static IReadOnlyList<string> ParseRestoreSteamIds(string? text) =>
        Regex.Split(text ?? "", @"[\s,;]+")
            .Where(s => s.Length > 0)
            .ToList();

    /// <summary>The killfeed-excluded-SteamIds split:
    /// text.split(/[\s,]+/).map(trim).filter(Boolean).</summary>
    public static IReadOnlyList<string> ParseKillfeedSteamIds(string? text) =>
        Regex.Split(text ?? "", @"[\s,]+")
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

    /// <summary>
    /// Null or blank text, text with no leading number, and a parsed 0 all fall back to 15. Other
    /// values pass through unchanged: "30min" gives 30 and "-5" gives -5.
    /// </summary>
    public static int ParseCadenceMin(string? text) =>
        ((text ?? "").Trim() is { Length: > 0 } t ? JsParseInt(t) : (int?)null)
        is { } n && n != 0
            ? n
            : 15;

    /// <summary>
    /// Rejects NaN and both infinities. NaN would fail every comparison anyway, but +Infinity would
    /// pass a plain "&gt;= 0" check.
    /// </summary>
    private static bool Finite(double d) => double.IsFinite(d);

    /// <summary>
    /// Both bounds are inclusive, and non-finite values always fail.
    /// </summary>
    private static bool InRange(double d, double min, double max) =>
        Finite(d) && d >= min && d <= max;

    /// <summary>
    /// Null counts as an empty string, so it always passes.
    /// </summary>
    private static bool MessageOk(string? s) => (s ?? "").Length <= MaxMessageLength;

    // --- day cycle ---

    /// <summary>Mirrors the target build buildSetDayCycleArgs: false (unsent) on
    /// any validation failure.</summary>
    public static bool TryBuildDayCycleArgs(
        string serverId, JsonObject readRaw, DayCycleConfig edited,
        out object[] args)
    {
        // Every early return leaves this empty array, so a caller never sees a partly built
        // argument list.
        args = Array.Empty<object>();
        // The mode is checked first. The range checks below apply only to their own mode, so in
        // "speed" mode an out-of-range day length is neither checked nor rejected, and is still
        // written to the config.
        if (!AldaDexAdminKnownValues.DayCycleModes.Contains(edited.Mode)) return false;
        if (edited.Mode == "minutes" &&
            (edited.DayLengthMin is < 1 or > 600 || edited.NightLengthMin is < 1 or > 600))
        {
            return false;
        }
        if (edited.Mode == "speed" &&
            (!InRange(edited.DaySpeed, 0, 100) || !InRange(edited.NightSpeed, 0, 100)))
        {
            return false;
        }
        // The fixed time must lie in 0–24 inclusive and be a whole multiple of half an hour. For
        // 6.5, doubling gives 13 and it passes; for 6.25, doubling gives 12.5 and it fails. A null
        // fixed time skips this check.
        if (edited.FixedTimeOfDay is { } t &&
            (!InRange(t, 0, 24) || t * 2 != Math.Floor(t * 2)))
        {
            return false;
        }

        // The clone keeps readRaw unmodified and carries every key not assigned below into the
        // sent config unchanged.
        var config = (JsonObject)readRaw.DeepClone();
        config["enabled"] = edited.Enabled;
        config["mode"] = edited.Mode;
        config["dayLengthMin"] = edited.DayLengthMin;
        config["nightLengthMin"] = edited.NightLengthMin;
        config["daySpeed"] = edited.DaySpeed;
        config["nightSpeed"] = edited.NightSpeed;
        config["freeze"] = edited.Freeze;
        // When there is no fixed time, the key is kept with a JSON null value rather than removed
        // from the clone.
        config["fixedTimeOfDay"] =
            edited.FixedTimeOfDay is { } fixedTime ? fixedTime : null;

        args = [serverId, config];
        return true;
    }

    // --- population ---

    /// <summary>Mirrors the target build buildSetPopulationConfigArgs.</summary>
    public static bool TryBuildPopulationConfigArgs(
        string serverId, IReadOnlyList<string> species, PopulationConfig edited,
        string nodeId, out object[] args)
    {
        args = Array.Empty<object>();
        // An empty species list rejects the whole build even if nothing else is wrong, because the
        // rules object below is built from that list.
        if (species.Count == 0 || edited.AutoThreshold < 0) return false;
        // Each whitelist entry must appear in species, using the default case-sensitive string
        // equality.
        if (edited.KillEggsWhitelist.Any(s => !species.Contains(s))) return false;
        if (edited.RoleIds.Any(string.IsNullOrWhiteSpace)) return false;

        var rules = new JsonObject();
        // Rules are emitted once per listed species. Entries in edited.Rules for species not in
        // the list are dropped, and a listed species with no entry gets the default: enabled,
        // "count", cap 0.
        foreach (var sp in species)
        {
            var rule = edited.Rules.GetValueOrDefault(
                sp, new PopulationSpeciesRule(true, "count", 0));
            // One invalid rule, whether explicit or the default, fails the whole build.
            if (!AldaDexAdminKnownValues.PopulationCapModes.Contains(rule.CapMode) || rule.Cap < 0)
            {
                return false;
            }
            rules[sp] = new JsonObject
            {
                ["enabled"] = rule.Enabled,
                ["capMode"] = rule.CapMode,
                ["cap"] = rule.Cap
            };
        }

        var block = new JsonObject
        {
            ["enabled"] = edited.Enabled,
            ["autoThreshold"] = edited.AutoThreshold,
            ["killEggs"] = edited.KillEggs,
            ["killEggsWhitelist"] = new JsonArray(edited.KillEggsWhitelist.Select(s => (JsonNode?)s).ToArray()),
            ["rules"] = rules,
            ["roleIds"] = new JsonArray(edited.RoleIds.Select(s => (JsonNode?)s).ToArray())
        };

        // The node id is appended after the payload as the third argument.
        args = [serverId, block, nodeId];
        return true;
    }

    /// <summary>Mirrors the target build buildSetPopulationRestoreBlockArgs.</summary>
    public static bool TryBuildPopulationRestoreBlockArgs(
        string serverId, PopulationRestoreBlock edited, out object[] args)
    {
        args = Array.Empty<object>();
        // Only blank entries are rejected; the ids are not format-checked here.
        if (edited.RoleIds.Any(string.IsNullOrWhiteSpace) ||
            edited.SteamIds.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }
        args =
        [
            serverId,
            new JsonObject
            {
                ["enabled"] = edited.Enabled,
                ["roleIds"] = new JsonArray(edited.RoleIds.Select(r => (JsonNode?)r).ToArray()),
                ["steamIds"] = new JsonArray(edited.SteamIds.Select(i => (JsonNode?)i).ToArray())
            }
        ];
        return true;
    }

    /// <summary>Mirrors the target build buildPopulationBoardArgs (no
    /// validation).</summary>
    public static object[] BuildPopulationBoardArgs(string serverId, PopulationBoard edited) =>
        [
            serverId,
            new JsonObject
            {
                ["webEnabled"] = edited.WebEnabled,
                ["discordEnabled"] = edited.DiscordEnabled,
                ["channelId"] = edited.ChannelId,
                ["cadenceMin"] = edited.CadenceMin
            }
        ];

    // --- mixpack / speciesmix ---

    /// <summary>Mirrors the target build buildSetMixpackConfigArgs.</summary>
    public static bool TryBuildMixpackConfigArgs(
        string serverId, IReadOnlyList<string> species, MixpackConfig edited,
        string nodeId, out object[] args)
    {
        args = Array.Empty<object>();
        // MaxGroup must be 0–100 and CooldownSec 0–3600, both inclusive. MaxDist only needs to be
        // non-negative and has no upper bound.
        if (edited.MaxGroup is < 0 or > 100 || edited.CooldownSec is < 0 or > 3600 ||
            edited.MaxDist < 0)
        {
            return false;
        }

        // Ordinal set of sorted pair keys, so (X, Y) and (Y, X) count as the same pair.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var pairs = new JsonArray();
        foreach (var p in edited.Pairs)
        {
            // Each pair must name two different species from the list, with a per-pair max of
            // 0–100 inclusive. A single bad pair rejects everything.
            if (!species.Contains(p.A) || !species.Contains(p.B) || p.A == p.B ||
                p.Max is < 0 or > 100)
            {
                return false;
            }
            // canonical sort (JS p.a < p.b ? [p.a,p.b] : [p.b,p.a])
            var (a, b) = string.CompareOrdinal(p.A, p.B) < 0
                ? (p.A, p.B)
                : (p.B, p.A);
            // Example: A = "Rex" and B = "Ace" sort ordinally to a = "Ace", b = "Rex", giving the
            // key "Ace|Rex". The pair is also stored in that sorted order.
            var key = $"{a}|{b}";
            // A repeated pair fails the build rather than being merged or skipped.
            if (!seen.Add(key)) return false;
            pairs.Add(new JsonObject { ["a"] = a, ["b"] = b, ["max"] = p.Max });
        }

        args =
        [
            serverId,
            new JsonObject
            {
                ["enabled"] = edited.Enabled,
                ["allPairs"] = edited.AllPairs,
                ["maxGroup"] = edited.MaxGroup,
                ["cooldownSec"] = edited.CooldownSec,
                ["maxDist"] = edited.MaxDist,
                ["pairs"] = pairs
            },
            nodeId
        ];
        return true;
    }

    /// <summary>Mirrors the target build buildSetMixpackRulesArgs (speciesmix).</summary>
    public static bool TryBuildMixpackRulesArgs(
        string serverId, JsonObject readRaw, MixpackRulesConfig c, string nodeId,
        out object[] args)
    {
        args = Array.Empty<object>();
        // All nine numeric fields must be finite and non-negative; one failure rejects the build.
        if (new[]
            {
                c.MaxDist, c.MaxGroup, c.GraceSec, c.CombatSec, c.HungerDrain, c.ThirstDrain,
                c.StaminaDrain, c.HealthDrain, c.BleedDamage
            }.Any(d => !Finite(d) || d < 0))
        {
            return false;
        }
        // MinSpecies must be at least 2: 1 fails and 2 passes.
        if (!Finite(c.MinSpecies) || c.MinSpecies < 2) return false;
        // The punish interval must be at least one second.
        if (!Finite(c.PunishIntervalSec) || c.PunishIntervalSec < 1) return false;
        if (!InRange(c.MinGrowth, 0, 1)) return false;
        // An empty warnSeconds list is allowed; only zero or negative entries fail.
        if (c.WarnSeconds.Any(s => s <= 0)) return false;
        if (!AldaDexAdminKnownValues.MixpackPairModes.Contains(c.PairMode)) return false;
        // Each species limit needs a non-blank species name and a finite count of at least 2.
        if (c.SpeciesLimits.Any(l =>
                string.IsNullOrWhiteSpace(l.Species) || !Finite(l.Count) || l.Count < 2))
        {
            return false;
        }
        if (c.ExemptSpecies.Any(string.IsNullOrWhiteSpace)) return false;
        // Both messages must be at most 200 characters, and null is accepted.
        if (!MessageOk(c.WarnMessage) || !MessageOk(c.PunishMessage)) return false;

        // Unlike the other checks, incomplete pairs or pairs whose two names are equal are
        // silently dropped rather than failing the build. For example, ("Rex", "Rex") is removed
        // before validation.
        var pairs = c.Pairs
            .Where(p => !string.IsNullOrEmpty(p.A) && !string.IsNullOrEmpty(p.B) && p.A != p.B)
            .ToList();
        // Only the pairs that survived the filter are checked here, and each minimum must be at
        // least 1.
        if (pairs.Any(p => !Finite(p.MinA) || !Finite(p.MinB) || p.MinA < 1 || p.MinB < 1))
        {
            return false;
        }

        // Edit the fields we manage, leave everything else in the read
        // object untouched.
        var config = (JsonObject)readRaw.DeepClone();
        config["enabled"] = c.Enabled;
        config["maxDist"] = c.MaxDist;
        config["minSpecies"] = c.MinSpecies;
        config["maxGroup"] = c.MaxGroup;
        config["graceSec"] = c.GraceSec;
        // Written in the given order, with no sorting or removal of duplicates.
        config["warnSeconds"] = new JsonArray(c.WarnSeconds.Select(s => (JsonNode?)s).ToArray());
        config["warnMessage"] = c.WarnMessage;
        config["punishMessage"] = c.PunishMessage;
        config["punishIntervalSec"] = c.PunishIntervalSec;
        config["combatSec"] = c.CombatSec;
        config["hungerDrain"] = c.HungerDrain;
        config["thirstDrain"] = c.ThirstDrain;
        config["staminaDrain"] = c.StaminaDrain;
        config["healthDrain"] = c.HealthDrain;
        config["bleedDamage"] = c.BleedDamage;
        config["percentDrain"] = c.PercentDrain;
        // The species limits array is rebuilt from the edit and replaces any array in the cloned
        // config wholesale.
        config["speciesLimits"] = new JsonArray(c.SpeciesLimits
            .Select(l => (JsonNode?)new JsonObject
            {
                ["species"] = l.Species,
                ["count"] = l.Count
            })
            .ToArray());
        config["minGrowth"] = c.MinGrowth;
        config["exemptSpecies"] = StrArray(c.ExemptSpecies);
        config["pairMode"] = c.PairMode;
        // Uses the filtered list, so the dropped pairs are absent from the sent config.
        config["pairs"] = new JsonArray(pairs
            .Select(p => (JsonNode?)new JsonObject
            {
                ["a"] = p.A,
                ["b"] = p.B,
                ["minA"] = p.MinA,
                ["minB"] = p.MinB
            })
            .ToArray());

        // Same shape as the mixpack config: server id, payload, node id.
        args = [serverId, config, nodeId];
        return true;
    }

    // --- announcements ---

    private static bool AnnouncementRangesOk(AnnouncementDraft d) =>
        (d.Title ?? "").Length <= MaxAnnouncementTitleLength &&
        d.IntervalSec >= 10 && d.IntervalSec <= 86400 &&
        d.DurationSec >= 1 && d.DurationSec <= 120;

    /// <summary>
    /// Create and update send this same five-key payload, so both write the enabled flag and
    /// interval fields.
    /// </summary>
    private static JsonObject AnnouncementPayload(AnnouncementDraft d) =>
        new()
        {
            ["title"] = d.Title,
            ["message"] = d.Message,
            ["intervalSec"] = d.IntervalSec,
            ["durationSec"] = d.DurationSec,
            ["enabled"] = d.Enabled
        };

    /// <summary>Mirrors the target build buildCreateAnnouncement: false → no send.</summary>
    public static bool TryBuildCreateAnnouncementArgs(
        string serverId, AnnouncementDraft draft, out object[] args)
    {
        args = Array.Empty<object>();
        // Creating requires a non-blank message plus the shared limits: title up to 64 characters,
        // interval 10–86400 seconds, duration 1–120 seconds, all inclusive.
        if (string.IsNullOrWhiteSpace(draft.Message) || !AnnouncementRangesOk(draft)) return false;
        args = [serverId, AnnouncementPayload(draft)];
        return true;
    }

    /// <summary>Mirrors the target build buildUpdateAnnouncement.</summary>
    public static bool TryBuildUpdateAnnouncementArgs(
        string serverId, string? announcementId, AnnouncementDraft draft,
        out object[] args)
    {
        args = Array.Empty<object>();
        // Updating requires a non-blank announcement id, but the message itself is not checked for
        // blankness, unlike create.
        if (string.IsNullOrWhiteSpace(announcementId) || !AnnouncementRangesOk(draft)) return false;
        args = [serverId, announcementId, AnnouncementPayload(draft)];
        return true;
    }

    /// <summary>Mirrors the target build buildDeleteAnnouncement.</summary>
    public static bool TryBuildDeleteAnnouncementArgs(
        string serverId, string? announcementId, out object[] args)
    {
        // The return value is derived from the array length, so a blank id gives false with no
        // args.
        args = string.IsNullOrWhiteSpace(announcementId)
            ? Array.Empty<object>()
            : [serverId, announcementId];
        return args.Length > 0;
    }

    // --- restart / AI wipe ---

    /// <summary>Mirrors the target build buildRestartServerArgs; empty → unknown
    /// action was rejected (no send).</summary>
    public static bool TryBuildServerControlArgs(
        string serverId, string action, out object[] args)
    {
        // An action outside the known set leaves args empty and the method returns false.
        args = AldaDexAdminKnownValues.ServerControlActions.Contains(action)
            ? [serverId, action]
            : Array.Empty<object>();
        return args.Length > 0;
    }

    /// <summary>Mirrors the target build buildSetAutoRestartConfigArgs.</summary>
    public static bool TryBuildAutoRestartArgs(
        string serverId, AutoRestartConfig c, out object[] args)
    {
        args = Array.Empty<object>();
        // Every time must match the H:MM pattern; an empty list of times passes.
        if (c.Times.Any(t => !TimeOfDay.IsMatch(t))) return false;
        // The timezone only has to be non-blank; its value is not checked against any zone list.
        if (string.IsNullOrWhiteSpace(c.Timezone)) return false;
        if (c.WarnSeconds.Any(s => s <= 0)) return false;
        if (!MessageOk(c.WarnMessage) || !MessageOk(c.AnnounceMessage)) return false;

        args =
        [
            serverId,
            new JsonObject
            {
                ["enabled"] = c.Enabled,
                ["times"] = StrArray(c.Times),
                ["timezone"] = c.Timezone,
                ["warnSeconds"] = new JsonArray(c.WarnSeconds.Select(s => (JsonNode?)s).ToArray()),
                ["warnMessage"] = c.WarnMessage,
                ["announceMessage"] = c.AnnounceMessage
            }
        ];
        return true;
    }

    /// <summary>Mirrors the target build buildSetNuclearAiConfigArgs (deep-copies
    /// the read config so unknown siblings round-trip verbatim).</summary>
    public static bool TryBuildAiWipeArgs(
        string serverId, JsonObject readRaw, AiWipeConfig c, out object[] args)
    {
        args = Array.Empty<object>();
        // The interval must be a whole number of minutes, at least one: 120 passes, while 90 and 0
        // fail.
        if (c.IntervalSec < 60 || c.IntervalSec % 60 != 0) return false;
        if (!AldaDexAdminKnownValues.AiWipeTargets.Contains(c.Target)) return false;
        if (c.WarnSeconds.Any(s => s <= 0)) return false;
        if (!MessageOk(c.WarnMessage) || !MessageOk(c.AnnounceMessage)) return false;

        // The config is cloned for the same reason as in the day-cycle builder: keys not assigned
        // below pass through from the read config.
        var config = (JsonObject)readRaw.DeepClone();
        config["enabled"] = c.Enabled;
        config["intervalSec"] = c.IntervalSec;
        config["target"] = c.Target;
        config["warnSeconds"] = new JsonArray(c.WarnSeconds.Select(s => (JsonNode?)s).ToArray());
        config["warnMessage"] = c.WarnMessage;
        config["announceMessage"] = c.AnnounceMessage;
        args = [serverId, config];
        return true;
    }

    /// <summary>Mirrors the target build buildPurgeAllArgs (empty creator
    /// arg).</summary>
    public static bool TryBuildPurgeAllArgs(string serverId, string? target, out object[] args)
    {
        // The target must be in PurgeTargets. The third argument is always an empty string.
        args = AldaDexAdminKnownValues.PurgeTargets.Contains(target)
            ? [serverId, target!, ""]
            : Array.Empty<object>();
        return args.Length > 0;
    }

    // --- chat log ---

    /// <summary>Mirrors the target build buildSetChatLogArgs: false → no send.</summary>
    public static bool TryBuildChatLogArgs(
        string serverId, bool enabled, IReadOnlyList<string> modes, out object[] args)
    {
        args = Array.Empty<object>();
        // Unknown modes or repeated modes fail: ["a", "a"] has one distinct value but a count of
        // 2. An empty mode list is accepted.
        if (modes.Any(m => !AldaDexAdminKnownValues.ChatLogModes.Contains(m)) ||
            modes.Distinct().Count() != modes.Count)
        {
            return false;
        }
        args = [serverId, new JsonObject { ["enabled"] = enabled, ["modes"] = StrArray(modes) }];
        return true;
    }

    // --- logs feed ---

    /// <summary>Mirrors the target build buildAddLogsFeedArgs: false (no send) on
    /// any invalid type or blank channel.</summary>
    public static bool TryBuildAddLogsFeedArgs(
        string serverId, string channelId, IReadOnlyList<string> types, bool useEmbed,
        out object[] args)
    {
        args = Array.Empty<object>();
        // Unlike the chat log, an empty type list is rejected here.
        if (string.IsNullOrWhiteSpace(channelId) || types.Count == 0) return false;
        // A set of the Type names is built on each call and used for the membership test below;
        // duplicates are then rejected the same way as chat log modes.
        var known = new HashSet<string>(
            AldaDexAdminKnownValues.LogsFeedTypes.Select(t => t.Type));
        if (types.Any(t => !known.Contains(t)) || types.Distinct().Count() != types.Count)
        {
            return false;
        }
        args =
        [
            serverId,
            new JsonObject
            {
                ["channelId"] = channelId,
                ["types"] = StrArray(types),
                ["useEmbed"] = useEmbed
            }
        ];
        return true;
    }

    /// <summary>Mirrors the target build buildRemoveFeedArgs.</summary>
    public static bool TryBuildRemoveLogsFeedArgs(
        string serverId, string? feedId, out object[] args)
    {
        // Same pattern as deleting an announcement: a blank id yields empty args and false.
        args = string.IsNullOrWhiteSpace(feedId) ? Array.Empty<object>() : [serverId, feedId];
        return args.Length > 0;
    }

    // --- killfeed ---

    /// <summary>Mirrors the target build buildSetKillfeedConfigArgs.</summary>
    public static bool TryBuildKillfeedArgs(
        string serverId, KillfeedConfig c, out object[] args)
    {
        args = Array.Empty<object>();
        // MinGrowth must be finite and within 0–1 inclusive.
        if (!InRange(c.MinGrowth, 0, 1)) return false;
        // Only blank entries are rejected; excluded ids are not matched against the 17-digit id
        // pattern here.
        if (c.RoleIds.Any(string.IsNullOrWhiteSpace) ||
            c.ExcludedSteamIds.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }
        args =
        [
            serverId,
            new JsonObject
            {
                ["enabled"] = c.Enabled,
                ["webEnabled"] = c.WebEnabled,
                ["allowNoRole"] = c.AllowNoRole,
                ["hideIdentities"] = c.HideIdentities,
                ["roleIds"] = StrArray(c.RoleIds),
                ["minGrowth"] = c.MinGrowth,
                ["channelId"] = c.ChannelId,
                ["useEmbed"] = c.UseEmbed,
                ["excludedSteamIds"] = StrArray(c.ExcludedSteamIds)
            }
        ];
        return true;
    }

    /// <summary>The admin/killfeed/webEnabled set arg list (always valid: a bool).</summary>
    public static object[] BuildLiveFeedArgs(string serverId, bool enabled) =>
        [serverId, enabled];

    // --- tickets ---

    /// <summary>Mirrors the target build buildSetTicketPriorityArgs.</summary>
    public static bool TryBuildTicketPriorityArgs(
        string serverId, string? ticketId, string? priority, out object[] args)
    {
        // Both conditions are needed: a non-blank ticket id and a priority from the known set.
        args = !string.IsNullOrWhiteSpace(ticketId) &&
               AldaDexAdminKnownValues.TicketPriorities.Contains(priority)
            ? [serverId, ticketId!, priority!]
            : Array.Empty<object>();
        return args.Length > 0;
    }

    /// <summary>Mirrors the target build buildEscalateTicketArgs.</summary>
    public static bool TryBuildEscalateTicketArgs(
        string serverId, string? ticketId, out object[] args)
    {
        // Only a non-blank ticket id is required.
        args = !string.IsNullOrWhiteSpace(ticketId) ? [serverId, ticketId!] : Array.Empty<object>();
        return args.Length > 0;
    }

    /// <summary>Mirrors the target build buildSetTicketAssigneeArgs (steamId64
    /// rejected).</summary>
    public static bool TryBuildTicketAssigneeArgs(
        string serverId, string? ticketId, string? staffUserId, out object[] args)
    {
        // A staff id that matches the 17-digit id pattern is rejected. The staff id is sent
        // trimmed while the ticket id is sent as given, so " 123 " becomes "123".
        args = !string.IsNullOrWhiteSpace(ticketId) &&
               !string.IsNullOrWhiteSpace(staffUserId) &&
               !LooksLikeSteamId64(staffUserId)
            ? [serverId, ticketId!, staffUserId!.Trim()]
            : Array.Empty<object>();
        return args.Length > 0;
    }

    /// <summary>Mirrors the target build buildHideTicketMessageArgs (ticketId
    /// rejected for the open-report self-hide).</summary>
    public static bool TryBuildHideTicketMessageArgs(
        string serverId, string? ticketId, string? messageId, out object[] args)
    {
        // The ticket id is not required. It is only compared with the message id, and when the two
        // are equal the request is rejected. Only the server id and message id are sent.
        args = !string.IsNullOrWhiteSpace(messageId) && messageId != ticketId
            ? [serverId, messageId!]
            : Array.Empty<object>();
        return args.Length > 0;
    }

    /// <summary>Mirrors the target build buildSetTicketStatusArgs.</summary>
    public static bool TryBuildTicketStatusArgs(
        string serverId, string? ticketId, string? status, out object[] args)
    {
        // The ticket id must be non-blank and the status must be in the known set.
        args = !string.IsNullOrWhiteSpace(ticketId) &&
               AldaDexAdminKnownValues.TicketStatuses.Contains(status)
            ? [serverId, ticketId!, status!]
            : Array.Empty<object>();
        return args.Length > 0;
    }

    /// <summary>
    /// Copies the strings into a new JsonArray in their original order, and is used for every plain
    /// string list in these payloads.
    /// </summary>
    private static JsonArray StrArray(IEnumerable<string> values) =>
        new(values.Select(s => (JsonNode?)s).ToArray());
}
