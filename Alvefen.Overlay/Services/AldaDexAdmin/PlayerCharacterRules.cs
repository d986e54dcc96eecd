using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>A player's vitals/growth change: vitals are RAW game values, growth a percent 0–100.</summary>
public sealed record PlayerStatsEdit(
    double? Health = null,
    double? Hunger = null,
    double? Thirst = null,
    double? GrowthPercent = null)
{
    public bool IsEmpty => Health is null && Hunger is null && Thirst is null && GrowthPercent is null;

    /// <summary>Human labels of what this edit changes — for toasts and the "no change" check.</summary>
    public IReadOnlyList<string> ChangedFields =>
        new[] { Health is null ? null : "health", Hunger is null ? null : "hunger",
                Thirst is null ? null : "thirst", GrowthPercent is null ? null : "growth" }
            .OfType<string>().ToArray();

    public static PlayerStatsEdit GrowthOnly(double percent) => new(GrowthPercent: percent);
}

/// <summary>Percent-first vitals edit per file 17: health/hunger/thirst as 0–100 percents, never raw.
/// Each slot may ride alone ("Stats isn't required for growth alone" — file 12); only set slots send.</summary>
public sealed record VitalPercentEdit(double? Health = null, double? Hunger = null, double? Thirst = null)
{
    public bool IsEmpty => Health is null && Hunger is null && Thirst is null;
}

/// <summary>One out-of-rules vital, by stat: field, problem, and the known maximum when there is one.</summary>
public sealed record VitalError(VitalField Field, VitalProblem Problem, double? Max = null);

public sealed record VitalsCheck(IReadOnlyList<VitalError> Errors, bool ZeroHungerOrThirst, bool MaximaUnknown)
{
    public bool Ok => Errors.Count == 0;
}

/// <summary>File-17 player-edit arithmetic, pure and unit-tested. Vitals travel in RAW units: maximum = <c>/PlayerMax</c>,
/// desired raw = percent/100 × max (full = the max itself). Input fields are percent-first (0–100): the player types or
/// drags a % and we convert against the cached maxima only when sending the command (file 17 — raw is the wire format,
/// never user-facing). No maximum known → no raw value is derived.
///
/// Health/hunger/thirst percent fields are strict-parsed with <see cref="TryReadPercentEdit"/>: a blank field is NO
/// change, an unparseable value is reported, never read as 0, so an accidental empty field can never read as a shrink.</summary>
public static class PlayerCharacterRules
{
    /// <summary>A moved growth slider this far (points) from the current size is a big jump and asks first (file 17).</summary>
    public const double GrowthJumpConfirmPoints = 25.0;

    /// <summary>Lowest ratio the fill pass tops food/water up to (file 10 tune).</summary>
    public const double MinHungerThirstFill = 0.25;

    /// <summary>Lowest ratio the fill pass tops health up to (file 10 tune).</summary>
    public const double MinHealthFill = 0.10;

    /// <summary>Growth settles asynchronously (file 13/IMPLEMENT #2): poll ~15 × 2s for it to land on target.</summary>
    public const int GrowthPollAttempts = 15;

    public const double GrowthTolerancePoints = 1.0;

    /// <summary>Compact retry count for a confirmed-empty verification reply (crash quarantine), file 12
    /// Bestätigung/Rücklesung. Files 13/16 no longer auto-re-send a landed stats command on a mere "no change" (the
    /// charter may genuinely match) — exactly one send + verification.</summary>
    public const int VerifyAttempts = 3;

    /// <summary>Vitals in 0–1 units (game uses 0–2; the UI always shows 0–100%).</summary>
    public const double VerifyTolerance = 0.005;

    /// <summary>Rapid post-arrival reads: ~1–2 pulses can already show the half-updated state (file 17).</summary>
    public const int PrimePollAttempts = 5;

    /// <summary>Poll cadence for dino arrival and vitals reads: compact <c>-Refresh</c>, ~2 s (file 17).</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>One bounded retry delay when a first post-arrival read is still unstable.</summary>
    public static readonly TimeSpan FollowUpRetryDelay = TimeSpan.FromSeconds(3);

    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>A max slot is "known" only when it is a positive finite number. 0/missing = unknown (file 17 Sicherheitsregel C).</summary>
    public static bool IsKnownMax(double max) => double.IsFinite(max) && max > 0;

    /// <summary>All three vital maxima known. Drives the UI toggle only — never clamps (the game enforces the maxima).</summary>
    public static bool MaximaKnown(VitalsDto v) =>
        IsKnownMax(v.MaxHealth) && IsKnownMax(v.MaxHunger) && IsKnownMax(v.MaxThirst);

    // ---- Growth (file 17 canonical): the game stores size as a 0–1 fraction; the UI shows percent ----

    /// <summary>Fraction → percent with one decimal, midpoints rounded AWAY from zero.</summary>
    public static double GrowthPercentOf(double fraction) =>
        Math.Round(fraction * 100.0, 1, MidpointRounding.AwayFromZero);

    /// <summary>The in-character prefill for the growth percent box: the CURRENT size, not 100 (file 17 — dismissing the
    /// keyboard must never turn into a 100% full-size edit).</summary>
    public static string GrowthPrefill(double fraction) =>
        GrowthPercentOf(fraction).ToString("0.#", Invariant);

    /// <summary>The growth slider's value: the current size, clamped INSIDE the slider's 1–100 range. Never 0 (file 17 —
    /// clamping a near-zero size to 0 would raise a misleading "growth must be above 0" when it isn't).</summary>
    public static double GrowthSliderValue(double fraction) =>
        Math.Clamp(Math.Round(fraction * 100.0), 1, 100);

    /// <summary>Does this value movement warrant a confirmation? Any rounded change (so ".05" kept at its own percent is
    /// NOT "unchanged"); a non-numeric endpoint is a change, never silently dropped (file 17).</summary>
    public static bool GrowthChanged(double currentFraction, double targetPercent) =>
        !double.IsFinite(currentFraction) || Math.Abs(GrowthPercentOf(currentFraction) - targetPercent) >= 0.05;

    /// <summary>Is a growth change big enough to require the "Grössenänderung bestätigen" dialog (file 17 — here,
    /// independent of the direction: a drag to 100% from 40 shows the dialog)?</summary>
    public static bool NeedsGrowthJumpConfirmation(double currentFraction, double targetPercent) =>
        !double.IsFinite(currentFraction) || Math.Abs(targetPercent - currentFraction * 100.0) >= GrowthJumpConfirmPoints;

    /// <summary>A vital's display percent from raw + maximum, shown RAW→PERCENT (file 17, one decimal): Gesundheit
    /// 1000/1000=100.0, Hunger 1.41/2.00=70.5, Durst 0.006/2=0.3 (nicht 0.0; 0.25 → 12.5). Unknown maximum → null
    /// (the reading tile's "max. unbekannt" and an empty percent box).</summary>
    public static double? VitalPercentOf(double value, double max) =>
        IsKnownMax(max) && double.IsFinite(value) ? Math.Round(value / max * 100.0, 1, MidpointRounding.AwayFromZero) : null;

    /// <summary>Whole percent (0 dp) for the player's own constant rows (Ausdauer): a constant's one decimal is false
    /// precision (never 70.5); 70.5 rounds AWAY to 71 (file 17 Ausdauer prefill).</summary>
    public static double? VitalPercentWhole(double value, double max) =>
        IsKnownMax(max) && double.IsFinite(value) ? Math.Round(value / max * 100.0, MidpointRounding.AwayFromZero) : null;

    /// <summary>The percent-box prefill for a vital (file 17): the CURRENT percent with ≤1 decimal, or "" when the maximum
    /// is unknown — a raw value must never masquerade as a percent, and dismissing the keyboard can never turn into an
    /// accidental 0 shrink edit.</summary>
    public static string VitalPercentPrefill(double value, double max)
    {
        var pct = VitalPercentOf(value, max);
        return pct is { } p ? p.ToString("0.#", Invariant) : "";
    }

    /// <summary>Parse a percent-box text into an optional percent. Blank = no change (null, true). A value equal to the
    /// prefilled current percent after rounding is also taken as no change — focus dismissal must not turn a 70.5 prefill
    /// into anything else. Unparseable = false: the caller shows a problem, never coerces to 0. A comma decimal reads as
    /// a point; a text holding both a comma and a point is rejected (file 17 Genauigkeitsregel).</summary>
    public static bool TryReadPercentEdit(string? text, double? prefilledPercent, out double? percent)
    {
        percent = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        var trimmed = text.Trim();
        if (trimmed.Contains(',') && trimmed.Contains('.')) return false;             // ambiguous "1,234.5"
        if (!double.TryParse(trimmed.Replace(',', '.'), System.Globalization.NumberStyles.Float, Invariant, out var p)
            || !double.IsFinite(p)) return false;
        var rounded = Math.Round(p, 1, MidpointRounding.AwayFromZero);
        if (prefilledPercent is { } prefilled && Math.Abs(rounded - prefilled) < 0.05) return true;
        percent = rounded;
        return true;
    }

    /// <summary>Range rule check of one percent against the file-17 field (100% is valid and full). Health must be above
    /// 0, hunger/thirst must not be below 0; a non-finite value is an error as well. Above 100% is AboveMax for every
    /// field.</summary>
    public static VitalProblem? CheckVitalPercent(VitalField field, double percent)
    {
        if (!double.IsFinite(percent)) return field == VitalField.Health ? VitalProblem.AtOrBelowZero : VitalProblem.AboveMax;
        if (field == VitalField.Health ? percent <= 0 : percent < 0) return field == VitalField.Health ? VitalProblem.AtOrBelowZero : VitalProblem.Negative;
        return percent > 100.0 ? VitalProblem.AboveMax : null;
    }

    /// <summary>The raw value a target percent denotes against the game maximum (-MaxStats), or null when the maximum is
    /// unknown (file 17): never submit an unverified percent as raw. Full — 100% or above — is the maximum itself, never
    /// truncated under it. Health keeps a small raw >0 for a positive percent.</summary>
    public static double? RawFromPercent(VitalField field, double percent, double max)
    {
        if (!IsKnownMax(max) || !double.IsFinite(percent)) return null;
        if (percent >= 100.0) return max;                                           // honest full, no 1001/1998
        var clamped = Math.Clamp(percent, 0, 100);
        var raw = Math.Clamp(Math.Round(clamped / 100.0 * max, 2, MidpointRounding.AwayFromZero), 0, max);
        if (field == VitalField.Health && percent > 0)
            raw = Math.Max(raw, Math.Min(max >= 1 ? 1.0 : 0.01, max));              // positive percent never reads as 0
        return raw;
    }

    /// <summary>Convert a percent edit to a raw <see cref="PlayerStatsEdit"/> for sending/preflight. Used for NEW-life
    /// fill decisions and growth preflight; the normal edit path goes through ApplyEdit's per-slot conversion (so an
    /// untouched slot is carried unchanged). Slots whose maximum is unknown land in <paramref name="unknownMax"/>
    /// (file 17 Sicherheitsregel C).</summary>
    public static PlayerStatsEdit ToRawEdit(VitalPercentEdit edit, VitalsDto maxima, out IReadOnlyList<VitalField> unknownMax)
    {
        var unknown = new List<VitalField>();
        double? Convert(VitalField field, double? percent, double max)
        {
            if (percent is not { } p) return null;
            var raw = RawFromPercent(field, p, max);
            if (raw is null) unknown.Add(field);
            return raw;
        }
        var raw = new PlayerStatsEdit(
            Convert(VitalField.Health, edit.Health, maxima.MaxHealth),
            Convert(VitalField.Hunger, edit.Hunger, maxima.MaxHunger),
            Convert(VitalField.Thirst, edit.Thirst, maxima.MaxThirst));
        unknownMax = unknown;
        return raw;
    }

    /// <summary>Stamina box prefill: the CURRENT percent (file 17 — not 100; invalid input never turns into the maximum).</summary>
    public static string StaminaPercentPrefill(double? stamina, double? maxStamina)
    {
        if (stamina is null || maxStamina is null) return "";
        var pct = VitalPercentOf(stamina.Value, maxStamina.Value);
        return pct is null ? "" : Math.Min(pct.Value, 100).ToString("0.#", Invariant);
    }

    /// <summary>The raw stamina to SEND for a percent against <paramref name="maxToSend"/>. When the percent still equals
    /// the current one (same one-decimal value) and the maximum to send is the live maximum rounded, the current raw
    /// stamina is sent back unchanged. 100% or above sends the maximum itself; anything else is percent/100 × max,
    /// rounded to two decimals. A non-positive or non-finite maximum counts as 0.</summary>
    public static double StaminaFromPercent(double percent, double maxToSend,
        double? currentStamina, double? currentMax)
    {
        var safeMax = double.IsFinite(maxToSend) && maxToSend > 0 ? maxToSend : 0.0;
        // Original bucket: needs a current live raw (read in the same tick) — the original percent is derived from it.
        double? originalPercent = currentStamina is { } st && currentMax is { } cm && VitalPercentOf(st, cm) is { } p
            ? Math.Min(p, 100.0) : null;
        bool MaxMatches(double cm) => double.IsFinite(cm) && maxToSend == Math.Round(cm, MidpointRounding.AwayFromZero);
        if (originalPercent is { } op && currentMax is { } liveMax && MaxMatches(liveMax)
            && Math.Abs(Math.Round(percent, 1, MidpointRounding.AwayFromZero) - op) < 0.05
            && currentStamina is { } stamina)
            return Math.Clamp(stamina, 0, safeMax);                                  // exact unchanged round-trip
        if (percent >= 100.0) return safeMax;                                        // full = the maximum itself
        return Math.Clamp(Math.Round(Math.Clamp(percent, 0, 100) / 100.0 * safeMax, 2, MidpointRounding.AwayFromZero), 0, safeMax);
    }

    /// <summary>File-17 charter rules for a player's vitals EDIT (growth is checked separately). Blank/no value = no
    /// change (null, not an error); health must end above 0; hunger and thirst must not end below 0, and a 0 is flagged
    /// in ZeroHungerOrThirst; a value above a known maximum is an error, an unknown maximum is flagged in MaximaUnknown.
    /// Growth is not checked here: the command enforces its own bounds and reports its outcome.</summary>
    public static VitalsCheck CheckVitals(PlayerStatsEdit edit, VitalsDto? current)
    {
        var errors = new List<VitalError>();
        var zero = false;
        var unknownMax = false;

        void Check(VitalField field, double? value, double? max)
        {
            if (value is not { } v) return;                                         // no change
            if (!double.IsFinite(v) || (field == VitalField.Health ? v <= 0 : v < 0))
            { errors.Add(new VitalError(field, field == VitalField.Health ? VitalProblem.AtOrBelowZero : VitalProblem.Negative)); return; }
            if (max is { } m && IsKnownMax(m)) { if (v > m) { errors.Add(new VitalError(field, VitalProblem.AboveMax, m)); return; } }
            else unknownMax = true;                                                  // unknown bound: enforce only what we know (file 17 C)
            if (field != VitalField.Health && v == 0) zero = true;
        }

        Check(VitalField.Health, edit.Health, current?.MaxHealth);
        Check(VitalField.Hunger, edit.Hunger, current?.MaxHunger);
        Check(VitalField.Thirst, edit.Thirst, current?.MaxThirst);

        return new VitalsCheck(errors, zero, unknownMax);
    }

    /// <summary>Did the requested growth settle onto the target (± tolerance)? Used when growth rides alone. A non-finite
    /// growth fails the reflection (file 17 — a NaN read must not pass the wait as settled).</summary>
    public static bool GrowthReflected(CharacterDto after, double targetPercent) =>
        double.IsFinite(after.Growth) && Math.Abs(after.Growth * 100.0 - targetPercent) <= GrowthTolerancePoints;

    /// <summary>Is the requested growth below the current size? Used to hold shrink edits until the confirm dialog escapes
    /// the overlay click-through (file 16), and to surface the caveat that a shrink may disable the mount.</summary>
    public static bool IsShrink(double currentFraction, double targetPercent) =>
        double.IsFinite(currentFraction) && targetPercent < GrowthPercentOf(currentFraction);

    /// <summary>Did the after-edit vitals reach a stable state? Health must be above 0 and within its maximum, hunger and
    /// thirst within about 25%–100% of theirs. Unknown maxima cannot be validated here: the caller waits for maxima
    /// separately or sends no vitals at all.</summary>
    public static bool VitalsStable(VitalsDto v)
    {
        bool InBand(double value, double max) => value >= max * 0.245 && value <= max * 1.005;
        if (!MaximaKnown(v) || !double.IsFinite(v.Health) || !double.IsFinite(v.Hunger) || !double.IsFinite(v.Thirst))
            return false;
        return v.Health > 0 && v.Health <= v.MaxHealth && InBand(v.Hunger, v.MaxHunger) && InBand(v.Thirst, v.MaxThirst);
    }

    /// <summary>Did a newly-arrived dino read actually bring new maxima? The after maxima must be known, and the before
    /// maxima unknown or different — the old dino's stats have been overwritten.</summary>
    public static bool NewMaximaArrived(VitalsDto before, VitalsDto after) =>
        MaximaKnown(after)
        && (!MaximaKnown(before)
            || before.MaxHealth != after.MaxHealth || before.MaxHunger != after.MaxHunger
            || before.MaxThirst != after.MaxThirst);

    /// <summary>Carries the old fill ratios of a NEW life over onto the freshly arrived maxima, never above full:
    /// hunger/thirst at least MinHungerThirstFill (.25), health at least MinHealthFill (.10). A vital whose values are
    /// unknown is left out. Returns null when nothing is left to send.</summary>
    public static PlayerStatsEdit? PlanVitalsFollowUp(VitalsDto before, VitalsDto after)
    {
        double? Fill(double oldValue, double oldMax, double newMax, double minRatio)
        {
            if (!double.IsFinite(oldValue) || !IsKnownMax(oldMax) || !IsKnownMax(newMax)) return null;
            return Math.Round(Math.Clamp(oldValue / oldMax, minRatio, 1.0) * newMax, 2, MidpointRounding.AwayFromZero);
        }
        // hunger/thirst at least 25%, health at least 10%.
        var eff = new PlayerStatsEdit(
            Fill(before.Health, before.MaxHealth, after.MaxHealth, MinHealthFill),
            Fill(before.Hunger, before.MaxHunger, after.MaxHunger, MinHungerThirstFill),
            Fill(before.Thirst, before.MaxThirst, after.MaxThirst, MinHungerThirstFill));
        // Post-fill zero guard: a health value that came out at/under 0 must never be sent — it would trip the charter
        // zero-health forbidden class on a CONNECTED character. Nothing is sent then.
        if (!eff.IsEmpty && eff.Health is not (<= 0)) return eff;
        return null;
    }

    /// <summary>Same dino type: the species is unchanged.</summary>
    public static bool SameDino(CharacterDto before, CharacterDto after) =>
        string.Equals(before.Species, after.Species, StringComparison.Ordinal);
}
