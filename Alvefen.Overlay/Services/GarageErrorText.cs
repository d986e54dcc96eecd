using System;
using System.Collections.Generic;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Turns a structured garage refusal into text you can act on.
/// </summary>
public static class GarageErrorText
{
    // ── running values ──────────────────────────────────────────────────────────

    /// <summary>
    /// Seconds, phrased for a countdown: "47s" · "3m 47s" · "2h 05m".
    /// </summary>
    public static string Duration(int seconds)
    {
        seconds = Math.Max(0, seconds);
        if (seconds < 60) return Loc.F("Ov_Duration_Seconds", seconds);
        if (seconds < 3600) return Loc.F("Ov_Duration_MinutesSeconds", seconds / 60, (seconds % 60).ToString("00"));
        return Loc.F("Ov_Duration_HoursMinutes", seconds / 3600, (seconds % 3600 / 60).ToString("00"));
    }

    /// <summary>"growth" → "Growth".</summary>
    public static string Metric(string? metric) => (metric?.Trim().ToLowerInvariant()) switch
    {
        "growth" => Loc.T("Ov_Garage_Metric_Growth"),
        "health" => Loc.T("Ov_Garage_Metric_Health"),
        "hunger" or "food" => Loc.T("Ov_Garage_Metric_Food"),
        "thirst" or "water" => Loc.T("Ov_Garage_Metric_Water"),
        "stamina" => Loc.T("Ov_Garage_Metric_Stamina"),
        { Length: > 0 } other => other,
        _ => "?",
    };

    /// <summary>Tame / Return / Change — the action as the button names it.</summary>
    public static string ActionLabel(GarageAction action) => action switch
    {
        GarageAction.Pack => Loc.T("Ov_Garage_PackAction"),
        GarageAction.Unpack => Loc.T("Ov_Garage_UnpackAction"),
        _ => Loc.T("Ov_Garage_SwapAction"),
    };

    // ── pricing one animal against the rules ────────────────────────────────────

    /// <summary>
    /// <c>metric</c> <c>required</c> percent, with the live <c>actual</c> when we have one:
    /// "Growth 95 % required · Yours: 71 %". The same line for "at most" reads
    /// "Health 50 % or under · Yours: 80 %".
    /// </summary>
    public static string Requirement(string? metric, double required, double? actual, bool atMost)
    {
        var name = Metric(metric);
        var bar = Loc.Percent(required, Decimals(required));
        if (actual is not { } got)
            return Loc.F(atMost ? "Ov_Garage_Err_RuleMax" : "Ov_Garage_Err_RuleMin", name, bar);
        return Loc.F(
            atMost ? "Ov_Garage_Err_RequirementMax" : "Ov_Garage_Err_RequirementMin",
            name,
            Loc.Percent(got, Decimals(got)),
            bar);
    }

    // ── the server's own words, made readable ───────────────────────────────────

    /// <summary>
    /// Turns <paramref name="error"/>'s structured garage details into what to show, or
    /// <c>null</c> when it carries none and the caller should fall back to
    /// <see cref="ApiError.Display"/>. <paramref name="remainingSeconds"/> is how long the
    /// caller's own cooldown clock says is left.
    /// </summary>
    public static string? Describe(ApiError? error, int? remainingSeconds = null)
    {
        var g = error?.Garage;
        if (g is null) return null;

        switch (g.Kind)
        {
            case "cooldown":
            {
                var secs = remainingSeconds ?? error!.RetryAfterSeconds;
                if (secs is int s) return Loc.F(g.CooldownType == "swap" ? "Ov_Garage_Err_CooldownSwap" : "Ov_Garage_Err_CooldownGarage", Duration(s));
                return Loc.T("Ov_Error_GarageCooldown");
            }

            case "requirement":
            {
                if (g.Required is not { } required) break;
                return Requirement(g.Metric, required, g.Actual, atMost: g.Comparison == "max");
            }

            case "full":
            {
                if (g is { Used: { } used, Max: { } max }) return Loc.F("Ov_Error_GarageFullCount", used, max);
                return Loc.T("Ov_Error_GarageFull");
            }

            case "unconfirmed":
            {
                // These are the server's own rules.
                var rules = new List<string>(3);
                if (g.ParkDelaySeconds is int delay) rules.Add(Loc.F("Ov_Garage_Rule_Delay", Duration(delay)));
                if (g.MinDistanceM is int min) rules.Add(Loc.F("Ov_Garage_Rule_Distance", min));
                if (g.Cost is int cost) rules.Add(Loc.F("Ov_Garage_Rule_Cost", cost));

                var message = IsStillRunning(error!)
                    ? Loc.F("Ov_Garage_Err_ParkStillRunning", Duration(g.ParkDelaySeconds!.Value))
                    : rules.Count > 0
                        ? Loc.F("Ov_Garage_Err_UnconfirmedShort", Duration(g.WaitedSeconds ?? 0))
                        : Loc.F("Ov_Garage_Err_Unconfirmed", Duration(g.WaitedSeconds ?? 0));

                if (rules.Count > 0)
                    message += " " + Loc.F("Ov_Garage_Err_ServerRules", string.Join(" · ", rules));

                // …and what the server read of your animal.
                var yours = new List<string>(2);
                if (g.CurrentGrowthPct is double growth)
                    yours.Add(Metric("growth") + " " + Loc.Percent(growth, Decimals(growth)));
                if (g.CurrentHealthPct is double health)
                    yours.Add(Metric("health") + " " + Loc.Percent(health, Decimals(health)));
                if (yours.Count > 0)
                    message += " " + Loc.F("Ov_Garage_Err_YourDino", string.Join(", ", yours));

                return message;
            }

            case "pending":
            {
                var secs = remainingSeconds ?? error!.RetryAfterSeconds ?? 0;
                return Loc.F("Ov_Garage_Err_Pending", Duration(secs));
            }

            case "rejected":
            {
                if (!string.IsNullOrWhiteSpace(g.ServerReason))
                    return Loc.F("Ov_Garage_Err_ServerReason", g.ServerReason);
                return Loc.T("Ov_Error_GarageRejected");
            }
        }

        return null;
    }

    /// <summary>
    /// True when <paramref name="error"/> is an <c>unconfirmed</c> park with a delay set that
    /// has not yet run out, so tell the player, don't blame the rules.
    /// </summary>
    public static bool IsStillRunning(ApiError? error) =>
        error?.Garage is { Kind: "unconfirmed" } g && g.ParkDelaySeconds is int delay && delay >= (g.WaitedSeconds ?? 0);

    /// <summary>
    /// Prices a decision the server already made. The decision is the truth, so this only ever
    /// translates -- it never decides anything the caller hasn't.
    /// </summary>
    public static string DecisionText(GarageActionDecision decision, string? liveSpecies = null, string? storedSpecies = null)
    {
        if (decision.Allowed) return "";
        var cybertext = decision.Code switch
        {
            "garage_health_required" => decision.Required is double required
                ? Requirement("health", required, decision.Actual, atMost: false)
                : Loc.T("Ov_Garage_Err_HealthUnknown"),
            "garage_species_mismatch" => Loc.F("Ov_Garage_Err_SpeciesMismatch", Present(liveSpecies), Present(storedSpecies)),
            "garage_player_offline" => Loc.T("Ov_Garage_Err_Offline"),
            "garage_no_live_dino" => Loc.T("Ov_Garage_Err_NoLiveDino"),
            "garage_entry_missing" => Loc.T("Ov_Garage_Err_EntryMissing"),
            "garage_full" when decision is { Actual: { } used, Required: { } max } => Loc.F("Ov_Error_GarageFullCount", (int)used, (int)max),
            _ => decision.Message ?? ""
        };
        return cybertext;
    }

    private static string Present(string? species) => string.IsNullOrWhiteSpace(species) || species == "-" ? "?" : species.Trim();

    /// <summary>"95" where the value is whole, "66.7" where it isn't.</summary>
    private static int Decimals(double value) => Math.Abs(value - Math.Round(value)) < 0.05 ? 0 : 1;
}
