namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Pure validation and result-checking for the editable admin forms.
/// </summary>
public static class AdminEditRules
{
    /// <summary>
    /// Validates a weather schedule. Returns the message to show, or <c>null</c> when the cycle is
    /// acceptable.
    /// </summary>
    public static string? ValidateWeatherCycle(bool enabled, IReadOnlyList<WeatherStep> steps,
        IReadOnlyCollection<string> presets)
    {
        // A disabled cycle may have no steps, but any steps it does have are still checked below.
        if (enabled && steps.Count == 0)
        {
            return Loc.T("Admin_Edit_WeatherNoSteps");
        }

        // The first failing step wins. The message carries a 1-based step number, so steps[0] is
        // reported as step 1.
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            if (string.IsNullOrWhiteSpace(step.Preset) || !presets.Contains(step.Preset))
            {
                return Loc.F("Admin_Edit_WeatherStepPreset", i + 1);
            }

            // Each step must hold for at least 60 seconds. A transition of 0 is allowed below.
            if (step.HoldSec < 60)
            {
                return Loc.F("Admin_Edit_WeatherStepHold", i + 1);
            }

            if (step.TransitionSec < 0)
            {
                return Loc.F("Admin_Edit_WeatherStepTransition", i + 1);
            }

            // Both bounds are inclusive, so 0 and 100 pass.
            if (step.Chance is < 0 or > 100)
            {
                return Loc.F("Admin_Edit_WeatherStepChance", i + 1);
            }
        }

        return null;
    }

    /// <summary>Night brightness is a finite multiplier between 0 and 5.</summary>
    public static bool IsValidNightBrightness(double value) => double.IsFinite(value) && value is >= 0 and <= 5;

    /// <summary>Validates a garage dino edit field-by-field. Returns the message to show, or
    /// <c>null</c> when every field the admin filled is acceptable.</summary>
    public static string? ValidateGarageEdit(GarageDinoEdit edit, GarageAdminDino dino)
    {
        // An edit with nothing filled in is rejected before any field is checked.
        if (edit.IsEmpty)
        {
            return Loc.T("Admin_Edit_NoChange");
        }

        // The double.IsFinite check is needed because every comparison with NaN is false, so NaN
        // would otherwise slip past the range test. Growth is a percent from 1 to 100 inclusive.
        if (edit.GrowthPercent is { } g && (!double.IsFinite(g) || g is < 1 or > 100))
        {
            return Loc.T("Admin_Edit_GrowthRange");
        }

        // Health has only a lower bound.
        if (edit.Health is { } h && (!double.IsFinite(h) || h < 0))
        {
            return Loc.T("Admin_Edit_HealthPositive");
        }

        // Hunger/thirst are checked against the dino's own maximum.
        if (edit.Hunger is { } hunger && (!double.IsFinite(hunger) || hunger < 0 ||
                                          (dino.MaxHunger is { } maxHunger && hunger > maxHunger)))
        {
            return Loc.T("Admin_Edit_HungerRange");
        }

        // When the dino's maximum is unknown (null), only non-negative is enforced, the same as
        // for hunger.
        if (edit.Thirst is { } thirst && (!double.IsFinite(thirst) || thirst < 0 ||
                                          (dino.MaxThirst is { } maxThirst && thirst > maxThirst)))
        {
            return Loc.T("Admin_Edit_ThirstRange");
        }

        return null;
    }

    /// <summary>Whether the Garage page reflects the admin's sparse need edit.</summary>
    public static bool GarageEditApplied(GarageDinoEdit edit, GarageAdminDino after) =>
        (edit.GrowthPercent is not { } g || after.Growth is { } growth && Math.Abs(growth * 100 - g) <= 0.5) &&
        (edit.Health is not { } h || after.Health is { } health && Math.Abs(health - h) <= 1) &&
        (edit.Hunger is not { } hu || after.Hunger is { } hunger && Math.Abs(hunger - hu) <= 1) &&
        (edit.Thirst is not { } t || after.Thirst is { } thirst && Math.Abs(thirst - t) <= 1);

    /// <summary>
    /// The elder type a dino already has — the form opens on it rather than blindly defaulting.
    /// <c>null</c> when the dino carries elder mutations without being a prime elder.
    /// </summary>
    public static string? DefaultGarageElderType(GarageAdminDino dino)
    {
        // Prime takes precedence over whatever the elder slots hold.
        if (dino.IsPrimeElder)
        {
            return "prime";
        }

        // A non-empty elder slot on a non-prime dino gives null, so the form has no preselected
        // type. "none" is returned only when every slot in both groups is empty.
        var hasFrail = dino.ElderA.Concat(dino.ElderB).Any(m => !AldaDexMutationCatalog.IsEmptySlot(m));
        return hasFrail ? null : "none";
    }

    /// <summary>Whether the Garage page reflects applied mutation groups + elder type.</summary>
    public static bool GarageMutationsApplied(GarageAdminDino after, MutationGroups groups, string elderType)
    {
        // Read slots are normalized to editor form before comparing. If normalization gives null,
        // the raw list is compared. SequenceEqual is ordered and ordinal.
        static bool Same(IReadOnlyList<string> read, IReadOnlyList<string> sent) =>
            (AldaDexMutationCatalog.ToEditorSlots(read) ?? read).SequenceEqual(sent);

        // Only "prime" maps to IsPrimeElder being true, so "none" and "frail" both check for false
        // and cannot be told apart here.
        return Same(after.Active, groups.Active) && Same(after.Parent, groups.Parent)
            && Same(after.ElderA, groups.ElderA) && Same(after.ElderB, groups.ElderB)
            && after.IsPrimeElder == (elderType == "prime");
    }

    /// <summary>Whether the Weather page reflects the applied schedule.</summary>
    public static bool WeatherCycleApplied(bool enabled, bool loop, IReadOnlyList<WeatherStep> steps,
        WeatherPageState after) =>
        after.CycleEnabled == enabled && after.Loop == loop && after.Steps.SequenceEqual(steps);

    /// <summary>
    /// Validates a message before sending: at least one recipient, a recognized 17-digit SteamID64
    /// on each, and a non-blank body within AldaDex's limit. Returns the message to show, or
    /// <c>null</c> when the form may send.
    /// </summary>
    public static string? ValidateMessage(IReadOnlyCollection<string> steamIds, string body)
    {
        // Recipients are checked before the body, so a message with no recipients reports that
        // first.
        if (steamIds.Count == 0)
        {
            return Loc.T("Admin_Edit_MessageNoRecipient");
        }

        // A single malformed ID blocks the whole send.
        if (steamIds.Any(id => !AldaDexGarageMessagesParsers.IsSteamId(id)))
        {
            return Loc.T("Admin_Edit_MessageInvalidRecipient");
        }

        // The length is counted after trimming, so surrounding whitespace never counts toward the
        // limit.
        var trimmed = body.Trim();
        if (trimmed.Length == 0)
        {
            return Loc.T("Admin_Edit_MessageEmpty");
        }

        // Exactly MaxMessageLength characters (1000) is still accepted.
        return trimmed.Length > AldaDexGarageMessagesParsers.MaxMessageLength
            ? Loc.F("Admin_Edit_MessageTooLong", AldaDexGarageMessagesParsers.MaxMessageLength)
            : null;
    }
}
