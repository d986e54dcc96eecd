/*
 * Builds the positional argument arrays sent for AldaDex admin actions, and serializes a finished
 * array to a JSON string. Build methods return an array directly. TryBuild methods validate first
 * and return false with an empty array on any rejected input. Most arrays open with the server id,
 * followed by a player or dino id, then an optional payload dictionary and a trailing reason.
 * Reasons go through NormalizeReason, and SerializeActionArgs then turns the array into JSON text,
 * doubling a leading '$' on every string, however deeply it is nested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>Argv construction for AldaDex admin actions.</summary>
public static class AldaDexAdminArgs
{
    /// <summary>
    /// Longest reason kept, in characters; NormalizeReason cuts longer trimmed text down to this
    /// length.
    /// </summary>
    public const int MaxReasonLength = 256;

    /// <summary>
    /// Serializes the action's argv. A string value (e.g. a color or range) starting with '$'
    /// is '$'-escaped ("$" + value). Order-preserving; nested JSON values are escaped the same way.
    /// </summary>
    public static string SerializeActionArgs(object[] args)
    {
        // Dictionaries in the array become JSON objects and arrays become JSON arrays, so the
        // escaping walk sees every nested string; a null node falls back to the text "[]".
        var node = System.Text.Json.JsonSerializer.SerializeToNode(args);
        return EscapeReplyStrings(node)?.ToJsonString() ?? "[]";
    }

    /// <summary>
    /// Builds a new tree instead of editing in place; anything that is neither a container nor a
    /// string is deep-cloned, because a node that already has a parent cannot be added to another
    /// container.
    /// </summary>
    private static JsonNode? EscapeReplyStrings(JsonNode? node)
    {
        // Example: ["$red", 5, {"k": "$"}] becomes ["$$red", 5, {"k": "$$"}], while "red" is left
        // unchanged; object key order and array order are kept.
        return node switch
        {
            null => null,
            JsonObject o =>
                new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, EscapeReplyStrings(kv.Value)))),
            JsonArray a =>
                new JsonArray(a.Select(EscapeReplyStrings).ToArray()),
            JsonValue v when v.TryGetValue<string>(out var str) =>
                JsonValue.Create(str.StartsWith('$') ? "$" + str : str),
            _ => node.DeepClone(),
        };
    }

    /// <summary>Converts a display percent (above 0, up to 100) to a fraction 0–1.</summary>
    public static bool TryConvertGrowthPercentToFraction(double uiPercent, out double fraction)
    {
        // NaN, infinities, zero, negatives and anything above 100 fail with fraction set to 0; 100
        // itself is accepted. Example: 45 gives 0.45.
        if (!double.IsFinite(uiPercent) || uiPercent <= 0 || uiPercent > 100)
        {
            fraction = 0;
            return false;
        }
        fraction = uiPercent / 100.0;
        return true;
    }

    /// <summary>
    /// Null, empty or whitespace-only text becomes null; otherwise the trimmed text is returned,
    /// capped at MaxReasonLength. Example: "  spam  " gives "spam", and a 300-character reason
    /// keeps its first 256 characters. Most callers then send "" in place of null.
    /// </summary>
    public static string? NormalizeReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return null;
        }
        var trimmed = reason.Trim();
        return trimmed.Length <= MaxReasonLength ? trimmed : trimmed[..MaxReasonLength];
    }

    /// <summary>
    /// Only the stats set on the edit become keys, and one invalid stat rejects the whole edit.
    /// Growth arrives as a percent and is stored as a fraction.
    /// </summary>
    public static bool TryBuildPlayerStatsArgs(
        string serverId,
        string steamId,
        PlayerStatsEdit edit,
        string? reason,
        out object[] args)
    {
        // Assigned first so that every false return below leaves args as an empty array.
        args = Array.Empty<object>();
        if (edit.IsEmpty)
        {
            return false;
        }

        var stats = new Dictionary<string, object>();
        if (edit.Health is { } health)
        {
            // Health must be above zero, whereas hunger and thirst below accept zero.
            if (!double.IsFinite(health) || health <= 0)
            {
                return false;
            }
            stats["health"] = health;
        }

        if (edit.Hunger is { } hunger)
        {
            if (!double.IsFinite(hunger) || hunger < 0)
            {
                return false;
            }
            stats["hunger"] = hunger;
        }

        if (edit.Thirst is { } thirst)
        {
            if (!double.IsFinite(thirst) || thirst < 0)
            {
                return false;
            }
            stats["thirst"] = thirst;
        }

        if (edit.GrowthPercent is { } growthPercent)
        {
            // Example: 50 is stored as 0.5 under "growth"; 0 or 150 rejects the edit.
            if (!TryConvertGrowthPercentToFraction(growthPercent, out var growth))
            {
                return false;
            }
            stats["growth"] = growth;
        }

        // Shape: server id, steam id, the stats dictionary holding only the supplied keys, then
        // the reason or "".
        args = new object[]
        {
            serverId,
            steamId,
            stats,
            NormalizeReason(reason) ?? "",
        };
        return true;
    }

    public static bool TryBuildNutritionArgs(
        string serverId,
        string steamId,
        double? carb,
        double? protein,
        double? lipid,
        string? reason,
        out object[] args)
    {
        // Rejected only when all three are missing; each supplied value becomes one key under its
        // own name.
        if (carb is null && protein is null && lipid is null)
        {
            args = Array.Empty<object>();
            return false;
        }

        var stats = new Dictionary<string, object>();
        if (carb is { } c)
        {
            stats["carb"] = c;
        }

        if (protein is { } p)
        {
            stats["protein"] = p;
        }

        if (lipid is { } l)
        {
            stats["lipid"] = l;
        }

        args = new object[]
        {
            serverId,
            steamId,
            stats,
            NormalizeReason(reason) ?? "",
        };
        return true;
    }

    /// <summary>
    /// Both stamina values always travel together in one dictionary.
    /// </summary>
    public static object[] BuildStaminaArgs(string serverId, string steamId, double stamina, double maxStamina, string? reason) =>
        new object[]
        {
            serverId,
            steamId,
            new Dictionary<string, object> { ["stamina"] = stamina, ["maxStamina"] = maxStamina },
            NormalizeReason(reason) ?? "",
        };

    /// <summary>
    /// This action carries no reason slot.
    /// </summary>
    public static object[] BuildPrimeEligibleArgs(string serverId, string steamId, bool eligible) =>
        new object[] { serverId, steamId, eligible };

    public static bool TryBuildLiveMutationsArgs(
        string serverId,
        string steamId,
        IReadOnlyList<string> active,
        IReadOnlyList<string> parent,
        IReadOnlyList<string> elderA,
        IReadOnlyList<string> elderB,
        string? reason,
        out object[] args)
    {
        args = Array.Empty<object>();
        // Each of the four mutation lists must have exactly four entries, none blank; the first
        // list that fails ends the check.
        foreach (var tuple in new[] { active, parent, elderA, elderB })
        {
            if (tuple.Count != 4)
            {
                return false;
            }
            if (tuple.Any(string.IsNullOrWhiteSpace))
            {
                return false;
            }
        }

        // ToArray copies each list, so later changes to a caller's list do not reach the built
        // args.
        var mutations = new Dictionary<string, object>
        {
            ["active"] = active.ToArray(),
            ["parent"] = parent.ToArray(),
            ["elderA"] = elderA.ToArray(),
            ["elderB"] = elderB.ToArray(),
        };

        args = new object[]
        {
            serverId,
            steamId,
            mutations,
            NormalizeReason(reason) ?? "",
        };
        return true;
    }

    /// <summary>
    /// Kick and slay share the same three-slot shape.
    /// </summary>
    public static object[] BuildKickArgs(string serverId, string steamId, string? reason) =>
        new object[] { serverId, steamId, NormalizeReason(reason) ?? "" };

    public static object[] BuildSlayArgs(string serverId, string steamId, string? reason) =>
        new object[] { serverId, steamId, NormalizeReason(reason) ?? "" };

    public static bool TryBuildAdminTeleportArgs(
        string serverId,
        string steamId,
        AdminTeleportMode mode,
        out object[] args)
    {
        args = Array.Empty<object>();
        // Blank server or steam ids are rejected before the mode is looked up.
        if (string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(steamId))
        {
            return false;
        }

        var modeWire = AdminTeleportModes.WireValue(mode);
        // A null wire value from WireValue is treated as an unsupported mode.
        if (modeWire is null)
        {
            return false;
        }

        // The fourth slot is always an empty string.
        args = new object[] { serverId, steamId, modeWire, "" };
        return true;
    }

    /// <summary>
    /// The delta goes through as given, including zero or negative amounts.
    /// </summary>
    public static object[] BuildAdjustBalanceArgs(string serverId, string steamId, int amountDelta, string? reason) =>
        new object[] { serverId, steamId, amountDelta, NormalizeReason(reason) ?? "" };

    public static object[] BuildSendDirectMessageArgs(string serverId, string steamId, string message) =>
        new object[] { serverId, steamId, message };

    /// <summary>
    /// The admin name and message travel together in one dictionary; there is no reason slot.
    /// </summary>
    public static object[] BuildWarnPlayerArgs(string serverId, string steamId, string adminDisplayName, string message) =>
        new object[]
        {
            serverId,
            steamId,
            new Dictionary<string, object?>
            {
                ["name"] = adminDisplayName,
                ["message"] = message,
            },
        };

    public static object[] BuildRevokeWarningArgs(string serverId, string steamId, string warningId) =>
        new object[] { serverId, steamId, warningId };

    /// <summary>
    /// Unlike the other player actions, the steam id sits inside the options dictionary rather than
    /// in its own slot.
    /// </summary>
    public static object[] BuildBanPlayerArgs(
        string serverId,
        string steamId,
        string playerName,
        string? reason,
        int? hours)
    {
        var opts = new Dictionary<string, object?>
        {
            ["steamId"] = steamId,
            ["playerName"] = playerName,
            ["reason"] = NormalizeReason(reason),
            ["hours"] = hours is > 0 ? hours : null,
        };
        return new object[] { serverId, opts };
    }

    public static bool TryBuildAddGarageDinoArgs(
        string serverId,
        string steamId,
        string species,
        double growthFraction,
        string gender,
        IReadOnlyList<string> active,
        IReadOnlyList<string> parent,
        IReadOnlyList<string> elderA,
        IReadOnlyList<string> elderB,
        string elderType,
        string? reason,
        out object[] args)
    {
        args = Array.Empty<object>();
        if (string.IsNullOrWhiteSpace(species))
        {
            return false;
        }
        // The string checks are exact and case-sensitive, so "male" or "PRIME" is rejected.
        if (gender is not ("Male" or "Female"))
        {
            return false;
        }
        if (elderType is not ("none" or "frail" or "prime"))
        {
            return false;
        }
        foreach (var tuple in new[] { active, parent, elderA, elderB })
        {
            if (tuple.Count != 4)
            {
                return false;
            }
            if (tuple.Any(string.IsNullOrWhiteSpace))
            {
                return false;
            }
        }

        // growthFraction is already a fraction and is stored as given, unlike the builders that
        // take a percent.
        var dino = new Dictionary<string, object>
        {
            ["species"] = species,
            ["growth"] = growthFraction,
            ["gender"] = gender,
            ["active"] = active.ToArray(),
            ["parent"] = parent.ToArray(),
            ["elderA"] = elderA.ToArray(),
            ["elderB"] = elderB.ToArray(),
            ["elderType"] = elderType,
        };

        args = new object[]
        {
            serverId,
            steamId,
            dino,
            NormalizeReason(reason) ?? "",
        };
        return true;
    }

    /// <summary>
    /// The dino id takes the place of the steam id, and there is no reason slot.
    /// </summary>
    public static bool TryBuildEditGarageDinoArgs(
        string serverId,
        string dinoId,
        GarageDinoEdit edit,
        out object[] args)
    {
        args = Array.Empty<object>();
        if (string.IsNullOrWhiteSpace(dinoId) || edit.IsEmpty)
        {
            return false;
        }

        var payload = new Dictionary<string, object>();
        if (edit.GrowthPercent is { } growthPercent)
        {
            if (!TryConvertGrowthPercentToFraction(growthPercent, out var growth))
            {
                return false;
            }
            payload["growth"] = growth;
        }

        // Health, hunger and thirst share one loop with the same rule: a missing value is skipped,
        // while a negative or non-finite value rejects the edit. Zero health is accepted here.
        foreach (var (key, value) in new (string Key, double? Value)[]
                 {
                     ("health", edit.Health), ("hunger", edit.Hunger), ("thirst", edit.Thirst),
                 })
        {
            if (value is not { } d)
            {
                continue;
            }
            if (!double.IsFinite(d) || d < 0)
            {
                return false;
            }
            payload[key] = d;
        }

        args = new object[] { serverId, dinoId, payload };
        return true;
    }

    public static bool TryBuildEditGarageDinoMutationsArgs(
        string serverId,
        string dinoId,
        IReadOnlyList<string> active,
        IReadOnlyList<string> parent,
        IReadOnlyList<string> elderA,
        IReadOnlyList<string> elderB,
        string elderType,
        out object[] args)
    {
        args = Array.Empty<object>();
        // The elder type allows the same three lowercase values as when adding a dino.
        if (string.IsNullOrWhiteSpace(dinoId) || elderType is not ("none" or "frail" or "prime"))
        {
            return false;
        }
        foreach (var tuple in new[] { active, parent, elderA, elderB })
        {
            if (tuple.Count != 4 || tuple.Any(string.IsNullOrWhiteSpace))
            {
                return false;
            }
        }

        // The elder type is stored alongside the four copied mutation lists in a single
        // dictionary.
        var mutations = new Dictionary<string, object>
        {
            ["active"] = active.ToArray(),
            ["parent"] = parent.ToArray(),
            ["elderA"] = elderA.ToArray(),
            ["elderB"] = elderB.ToArray(),
            ["elderType"] = elderType,
        };

        args = new object[] { serverId, dinoId, mutations };
        return true;
    }

    public static object[] BuildDeletePlayerGarageDinoArgs(
        string serverId,
        string steamId,
        string dinoId,
        string? reason) =>
        new object[] { serverId, steamId, dinoId, NormalizeReason(reason) ?? "" };

    /// <summary>
    /// The steam id list is copied to an array and sent without validation.
    /// </summary>
    public static object[] BuildSendMessagesArgs(string serverId, IReadOnlyList<string> steamIds, string body) =>
        new object[] { serverId, steamIds.ToArray(), body };

    /// <summary>
    /// Example: "abc123de" passes at exactly 8 characters; "abc-1234" fails on the hyphen, and null
    /// fails the length pattern.
    /// </summary>
    public static bool IsAldaDexMemberId(string? memberId) =>
        memberId is { Length: >= 8 and <= 64 } && memberId.All(char.IsAsciiLetterOrDigit);

    /// <summary>Returns null when <paramref name="memberId"/> is not a valid member id.</summary>
    public static object[]? BuildMemberIngameAdminArgs(string memberId, bool enabled) =>
        !IsAldaDexMemberId(memberId) ? null : new object[] { memberId, enabled };

    public static object[] BuildSetTicketStatusArgs(string serverId, string ticketId, string status) =>
        new object[] { serverId, ticketId, status };

    public static bool TryBuildSetWeatherCycleConfigArgs(
        string serverId,
        bool enabled,
        bool loop,
        IReadOnlyList<WeatherStep> steps,
        out object[] args)
    {
        args = Array.Empty<object>();
        // An empty steps list passes this check. A step fails on a blank preset or on a negative
        // hold, transition or chance.
        if (steps.Any(s => string.IsNullOrWhiteSpace(s.Preset) || s.HoldSec < 0 || s.TransitionSec < 0 || s.Chance < 0))
        {
            return false;
        }
        var config = new Dictionary<string, object>
        {
            ["enabled"] = enabled,
            ["loop"] = loop,
            ["steps"] = steps.Select(s => new Dictionary<string, object>
            {
                ["preset"] = s.Preset,
                ["holdSec"] = s.HoldSec,
                ["transitionSec"] = s.TransitionSec,
                ["chance"] = s.Chance,
            }).ToArray(),
        };
        args = new object[] { serverId, config };
        return true;
    }

    public static object[] BuildJumpToWeatherArgs(string serverId, string preset, int transitionSeconds) =>
        new object[] { serverId, preset, Math.Max(0, transitionSeconds) };

    public static object[] BuildSetNightBrightnessArgs(string serverId, bool enabled, double value) =>
        new object[] { serverId, new Dictionary<string, object> { ["enabled"] = enabled, ["value"] = value } };

    /// <summary>
    /// Rules are keyed by species. nodeId is appended as a third slot and is not checked.
    /// </summary>
    public static bool TryBuildSetGroupLimitsArgs(
        string serverId,
        bool enabled,
        IReadOnlyDictionary<string, GroupLimitsSpeciesRule> rules,
        string nodeId,
        out object[] args)
    {
        args = Array.Empty<object>();
        // An empty rule set is rejected outright, unlike an empty weather step list.
        if (rules.Count == 0)
        {
            return false;
        }
        // A cap must lie between 0 and 100 inclusive, and every species key must be non-blank.
        if (rules.Any(kv => string.IsNullOrWhiteSpace(kv.Key) || kv.Value.Cap < 0 || kv.Value.Cap > 100))
        {
            return false;
        }
        var config = new Dictionary<string, object>
        {
            ["enabled"] = enabled,
            ["rules"] = rules.ToDictionary(
                kv => kv.Key,
                kv => (object)new Dictionary<string, object>
                {
                    // Each rule becomes its own dictionary holding the active flag and the cap.
                    ["active"] = kv.Value.Active,
                    ["cap"] = kv.Value.Cap,
                }),
        };
        args = new object[] { serverId, config, nodeId };
        return true;
    }
}
