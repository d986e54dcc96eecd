/*
 * Holds the overlay skin editor's state for one dino. FromOverlaySkin turns a skin read, plus an
 * optional player snapshot, into one of two results: a blocked model carrying a page state and
 * reason, or a loaded model with per-region colors, locked regions and variation/pattern/theme
 * indices. Edits change the visible draft in _colors and the indices and set IsDirty, while
 * _loaded and _loadedIndices keep the baseline that resets return to. After an apply, MarkApplied
 * moves the baseline, and AdoptLive lets a later read update it, replacing the visible state only
 * when there is no unsaved draft. Every color that enters is normalized to uppercase #RRGGBB.
 */
using System.Globalization;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

public sealed class SkinEditorModel
{
    public bool Loaded { get; private set; }
    public string? Species { get; private set; }
    public bool? Female { get; private set; }
    public int PatternCount { get; private set; }
    public int? Variation { get; private set; }
    public int? Pattern { get; private set; }
    public int? Theme { get; private set; }
    public string? BlockedReason { get; private set; }
    /// <summary>
    /// A successful load always sets all three indices (a missing one becomes 0), so this is only
    /// false on blocked models or after a baseline with null indices is restored.
    /// </summary>
    public bool IndicesChosen => Variation != null && Pattern != null && Theme != null;
    // Loaded without selectable indices: a save here could write an incomplete skin — fail closed.
    public bool CanApply => Loaded && BlockedReason == null && IndicesChosen;
    /// <summary>
    /// Case-insensitive because _locked uses an OrdinalIgnoreCase comparer.
    /// </summary>
    public bool IsLocked(string regionId) => _locked.Contains(regionId);
    /// <summary>
    /// Returns an empty string when the gender is unknown (null).
    /// </summary>
    public string GenderLabel => Female == true ? Loc.T("Gender_Female") : Female == false ? Loc.T("Gender_Male") : "";
    public SkinPageState PageState { get; private set; }

    public static string LoadFailedText => Loc.T("Ov_Skin_LoadFailed");
    public static string ApplyingText => Loc.T("Ov_Skin_Applying");

    /// <summary>Local override truth: region → #RRGGBB.</summary>
    private readonly Dictionary<string, string> _colors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Baseline colors: region → last loaded, applied or adopted color. ResetRegion and ResetAll
    /// copy from here, and MarkApplied compares the draft against it.
    /// </summary>
    private readonly Dictionary<string, string> _loaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Regions the read reports as locked. SetColor, ResetRegion and both preset loads skip them,
    /// and AdoptLive replaces the whole set.
    /// </summary>
    private readonly HashSet<string> _locked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Baseline indices paired with _loaded. ResetAll restores them, and MarkApplied uses them to
    /// decide whether the draft is clean.
    /// </summary>
    private (int? Variation, int? Pattern, int? Theme) _loadedIndices;

    /// <summary>
    /// The private constructor means every instance comes from FromOverlaySkin.
    /// </summary>
    private SkinEditorModel() { }

    public static SkinEditorModel FromOverlaySkin(OverlaySkinDto? skin, ApiError? error) => FromOverlaySkin(skin, error, null);

    /// <summary>
    /// The checks run in a fixed order and the first failure returns a model with Loaded still
    /// false. The order is: no dino, read error, live skin disabled, not allowed, no species, no
    /// skin data, species mismatch, unknown gender, no usable palette. For example, if the player
    /// snapshot shows a dino but the read carries an error, the result is Error or AccessDenied,
    /// not NoActiveDino.
    /// </summary>
    public static SkinEditorModel FromOverlaySkin(OverlaySkinDto? skin, ApiError? error, CurrentPlayerSnapshot? player)
    {
        var model = new SkinEditorModel();
        // An active dino in the player snapshot wins. The skin read's species is used only when no
        // such snapshot exists.
        if (player is { HasActiveDino: true, Dino: { } dino })
        {
            model.Species = dino.Species;
            model.Female = dino.Female;
        }
        else if (skin is { HasDino: true } && !string.IsNullOrWhiteSpace(skin.Species))
        {
            model.Species = skin.Species;
            model.Female = skin.Female;
        }
        // If the snapshot left gender null, the skin read's gender is used as a fallback.
        model.Female ??= skin?.Female;
        // A negative count is clamped to 0, which the rest of the class treats as "count unknown,
        // no upper bound".
        if (skin != null) model.PatternCount = Math.Max(0, skin.PatternCount);

        // A missing dino is reported before any read error, so "no dino" outranks a failed load.
        if (model.Species == null && (player?.Presence == DinoPresence.NoActiveDino || skin is { HasDino: false }))
        {
            model.PageState = SkinPageState.NoActiveDino;
            model.BlockedReason = NoDinoText;
            return model;
        }

        // A null skin with no error has a null code and falls to the generic Error branch.
        if (error != null || skin == null)
        {
            (model.PageState, model.BlockedReason) = error?.Code switch
            {
                "skin_live_disabled" => (SkinPageState.AccessDenied, Loc.T("Ov_Skin_LiveDisabled")),
                "skin_live_not_allowed" => (SkinPageState.AccessDenied,
                    string.IsNullOrWhiteSpace(error?.Message) ? Loc.T("Ov_Skin_LiveNotAllowed") : error!.Message),
                "overlay_not_connected" or "overlay_token_invalid" => (SkinPageState.SkinUnavailable, Loc.T("Live_NotConnected")),
                _ => (SkinPageState.Error, LoadFailedText),
            };
            return model;
        }

        // Comparing with != true treats a null flag the same as false.
        if (skin.SkinLiveEnabled != true)
        {
            model.PageState = SkinPageState.AccessDenied;
            model.BlockedReason = Loc.T("Ov_Skin_LiveDisabled");
            return model;
        }
        if (skin.Allowed != true)
        {
            model.PageState = SkinPageState.AccessDenied;
            model.BlockedReason = string.IsNullOrWhiteSpace(skin.Reason) ? Loc.T("Ov_Skin_LiveNotAllowed") : skin.Reason;
            return model;
        }
        // The species is still unknown here, although neither source explicitly said there was no
        // dino.
        if (model.Species == null)
        {
            model.PageState = SkinPageState.NoActiveDino;
            model.BlockedReason = NoDinoText;
            return model;
        }
        if (skin.HasDino != true || string.IsNullOrWhiteSpace(skin.Species))
        {
            model.PageState = SkinPageState.SkinUnavailable;
            model.BlockedReason = Loc.T("Ov_Skin_NoSkinData");
            return model;
        }
        // Only the read's species is trimmed. The model species may come from the player snapshot
        // untrimmed.
        if (!string.Equals(skin.Species.Trim(), model.Species, StringComparison.OrdinalIgnoreCase))
        {
            model.PageState = SkinPageState.SkinUnavailable;
            model.BlockedReason = Loc.T("Ov_Skin_SpeciesMismatch");
            return model;
        }
        if (model.Female == null)
        {
            model.PageState = SkinPageState.SkinUnavailable;
            model.BlockedReason = LoadFailedText;
            return model;
        }
        // When the read gives no count, the species default is used. If the species has no
        // default, the count stays 0 and patterns are unbounded.
        if (model.PatternCount <= 0 && SkinDefaults.PatternCount.TryGetValue(model.Species, out var defaultPatternCount))
            model.PatternCount = defaultPatternCount;

        var current = skin.Current;
        Dictionary<string, string>? currentColors = null;
        // The current skin is used only when every region has a valid color and no index is
        // negative. A null index passes, because `is not < 0` is true for null.
        var useCurrent = current != null
            && TryCompleteColors(current.Colors, out currentColors)
            && current.Variation is not < 0
            && current.Pattern is not < 0
            && current.Theme is not < 0;

        IReadOnlyDictionary<string, string>? colors;
        if (useCurrent)
        {
            colors = currentColors!;
        }
        else
        {
            // Without a usable current read, the species palette is used. A species with no
            // palette cannot be edited.
            colors = SkinDefaults.PaletteFor(model.Species);
            if (colors == null)
            {
                model.PageState = SkinPageState.SkinUnavailable;
                model.BlockedReason = LoadFailedText;
                return model;
            }
            model.UsingDefaultSkin = true;
        }

        // Draft and baseline receive the same values, so a fresh model starts clean.
        foreach (var (id, color) in colors)
        {
            model._colors[id] = color;
            model._loaded[id] = color;
        }
        foreach (var region in skin.LockedRegions ?? Array.Empty<string>())
            model._locked.Add(region);

        var indices = useCurrent ? skin.Current : null;
        // True when indices come from the default palette or any current index is null. AdoptLive
        // then keeps its own indices instead.
        model.IndicesFromDefaults = indices is not { Variation: not null, Pattern: not null, Theme: not null };
        model.Variation = indices?.Variation ?? 0;
        // An out-of-range pattern becomes 0. For example, with PatternCount 4 a pattern of 5 gives
        // 0, while with PatternCount 0 any non-negative pattern is kept.
        model.Pattern = indices?.Pattern is int pattern && (model.PatternCount <= 0 || pattern < model.PatternCount) ? pattern : 0;
        model.Theme = indices?.Theme ?? 0;
        model._loadedIndices = (model.Variation, model.Pattern, model.Theme);
        model.Loaded = true;
        model.PageState = SkinPageState.Ready;
        return model;
    }

    public bool UsingDefaultSkin { get; private set; }
    /// <summary>The current read did not carry every index; the indices fell back to defaults.</summary>
    public bool IndicesFromDefaults { get; private set; }

    public static string NoDinoText => Loc.T("Live_NoActiveDinoSentence");

    /// <summary>
    /// An unknown or unset region reads as mid gray.
    /// </summary>
    public string ColorOf(string regionId) => _colors.TryGetValue(regionId, out var c) ? c : "#808080";
    /// <summary>
    /// Falls back to the draft color when the region has no baseline.
    /// </summary>
    public string LoadedColorOf(string regionId) => _loaded.TryGetValue(regionId, out var c) ? c : ColorOf(regionId);

    /// <summary>Validates and stores the override (unknown region, invalid color or locked region is refused).</summary>
    public bool SetColor(string regionId, string hex)
    {
        // The region id must equal a Regions id exactly (case-sensitive), and the color must parse
        // as six hex digits.
        if (!Loaded || IsLocked(regionId) || !Regions.Any(r => r.Id == regionId) || !TryNormalizeHex(hex, out var normalized)) return false;
        _colors[regionId] = normalized;
        IsDirty = true;
        return true;
    }

    /// <summary>Reverts one editable region to the last loaded/applied truth; locked regions stay fixed.</summary>
    public void ResetRegion(string regionId)
    {
        // Nothing happens for locked regions or regions with no baseline. Otherwise IsDirty stays
        // true even if the draft now matches; only ResetAll, MarkApplied or a clean state clears
        // it.
        if (IsLocked(regionId)) return;
        if (!_loaded.TryGetValue(regionId, out var loaded)) return;
        _colors[regionId] = loaded;
        IsDirty = true;
    }

    /// <summary>Reverts every editable region and the selectable indices to the last loaded/applied truth.</summary>
    public void ResetAll()
    {
        // Restores every baseline color and all three indices, then marks the draft clean.
        foreach (var (region, loaded) in _loaded) _colors[region] = loaded;
        (Variation, Pattern, Theme) = _loadedIndices;
        IsDirty = false;
    }

    public bool SetVariation(int value)
    {
        // Variation has no upper bound. Setting the same value does not mark the draft dirty, but
        // changing a value back does not clear it either.
        if (value < 0) return false;
        if (Variation != value) IsDirty = true;
        Variation = value;
        return true;
    }

    public bool SetTheme(int value)
    {
        // Same rules as SetVariation: non-negative only, with no upper bound.
        if (value < 0) return false;
        if (Theme != value) IsDirty = true;
        Theme = value;
        return true;
    }

    public bool SetPattern(int value)
    {
        // The upper bound applies only when PatternCount is known. For example, with a count of 3,
        // values 0 to 2 are accepted.
        if (value < 0 || (PatternCount > 0 && value >= PatternCount)) return false;
        if (Pattern != value) IsDirty = true;
        Pattern = value;
        return true;
    }

    /// <summary>
    /// With a known count of 3 this gives [0, 1, 2]. With an unknown count it offers only the
    /// current pattern, or nothing if there is none.
    /// </summary>
    public IReadOnlyList<int> PatternOptions =>
        PatternCount > 0
            ? Enumerable.Range(0, PatternCount).ToArray()
            : Pattern is int pattern ? new[] { pattern } : Array.Empty<int>();

    public PresetLoadResult LoadPreset(SkinPresetDto preset)
    {
        // A blank preset species is accepted for any dino. Colors are matched per region without
        // regard to case, and locked or invalid entries are skipped.
        if (!Loaded) return PresetLoadResult.EditorNotReady;
        if (!string.IsNullOrWhiteSpace(preset.Species) && !string.Equals(preset.Species.Trim(), Species, StringComparison.OrdinalIgnoreCase))
            return PresetLoadResult.WrongSpecies;

        var applied = 0;
        foreach (var (id, _) in Regions)
        {
            // When no key matches, FirstOrDefault returns a default pair whose Value is null, and
            // TryNormalizeHex rejects it.
            var hex = preset.Colors?.FirstOrDefault(kv => string.Equals(kv.Key, id, StringComparison.OrdinalIgnoreCase)).Value;
            if (!IsLocked(id) && TryNormalizeHex(hex, out var normalized))
            {
                _colors[id] = normalized;
                applied++;
            }
        }
        // When no color applies, the indices are left untouched and the draft is not marked dirty.
        if (applied == 0) return PresetLoadResult.NoValidColors;

        if (preset.Variation is >= 0) Variation = preset.Variation;
        // A null or negative index is ignored, and an out-of-range pattern keeps the current one.
        if (preset.Pattern is int pattern && pattern >= 0 && (PatternCount <= 0 || pattern < PatternCount)) Pattern = pattern;
        if (preset.Theme is >= 0) Theme = preset.Theme;
        IsDirty = true;
        return PresetLoadResult.Loaded;
    }

    public PresetLoadResult LoadImported(SkinCodes.ImportedSkin skin)
    {
        // Mirrors LoadPreset, but looks up colors with the imported dictionary's own TryGetValue
        // and its own key comparer.
        if (!Loaded) return PresetLoadResult.EditorNotReady;
        if (!string.IsNullOrWhiteSpace(skin.Species) && !string.Equals(skin.Species.Trim(), Species, StringComparison.OrdinalIgnoreCase))
            return PresetLoadResult.WrongSpecies;

        var applied = 0;
        foreach (var (id, _) in Regions)
        {
            if (!IsLocked(id) && skin.Colors.TryGetValue(id, out var hex) && TryNormalizeHex(hex, out var normalized))
            {
                _colors[id] = normalized;
                applied++;
            }
        }
        if (applied == 0) return PresetLoadResult.NoValidColors;

        if (skin.Variation is >= 0) Variation = skin.Variation;
        if (skin.Pattern is int pattern && pattern >= 0 && (PatternCount <= 0 || pattern < PatternCount)) Pattern = pattern;
        if (skin.Theme is >= 0) Theme = skin.Theme;
        IsDirty = true;
        return PresetLoadResult.Loaded;
    }

    public bool IsDirty { get; private set; }

    /// <summary>
    /// Pairs of region id and localization key. This order decides the order of Regions and the
    /// keys of Colors().
    /// </summary>
    private static readonly (string, string)[] RegionKeys =
    {
        ("bodyColor", "Ov_SkinZone_Body"),
        ("markingsColor", "Ov_SkinZone_Markings"),
        ("flankColor", "Ov_SkinZone_Flank"),
        ("underbellyColor", "Ov_SkinZone_Underbelly"),
        ("detailColor", "Ov_SkinZone_Detail"),
        ("maleDisplayColor", "Ov_SkinZone_Display"),
        ("eyesColor", "Ov_SkinZone_Eyes"),
        ("teethColor", "Ov_SkinZone_Teeth"),
        ("mouthColor", "Ov_SkinZone_Mouth"),
        ("clawsColor", "Ov_SkinZone_Claws"),
    };
    /// <summary>
    /// Rebuilt on every access, so labels follow the current localization.
    /// </summary>
    public static IReadOnlyList<(string Id, string Label)> Regions => RegionKeys.Select(r => (r.Item1, Loc.T(r.Item2))).ToArray();

    /// <summary>
    /// For example, "Raptor|True"; an unknown gender gives "Raptor|".
    /// </summary>
    public string DraftKey => $"{Species}|{Female}"; // detects a read describing a different dino

    /// <summary>Commits the just-applied result as the new baseline; the draft becomes clean only when the
    /// visible state still matches what was applied.</summary>
    public void MarkApplied(IReadOnlyDictionary<string, string> appliedColors, int? variation, int? pattern, int? theme)
    {
        // Only regions present in appliedColors update the baseline. The clean check compares
        // colors without regard to case, so for example "#abc123" matches "#ABC123".
        foreach (var (id, c) in appliedColors) _loaded[id] = c;
        _loadedIndices = (variation, pattern, theme);
        UsingDefaultSkin = false;
        // AdoptLive compares against this timestamp to skip reads taken during the grace period.
        AppliedAt = DateTimeOffset.UtcNow;
        if (Colors().All(kv => string.Equals(kv.Value, _loaded.GetValueOrDefault(kv.Key), StringComparison.OrdinalIgnoreCase))
            && Variation == _loadedIndices.Variation && Pattern == _loadedIndices.Pattern && Theme == _loadedIndices.Theme)
            IsDirty = false;
        // else: the visible state changed while the apply was in flight — it stays dirty.
    }

    /// <summary>When this editor last confirmed an apply; used to defer adopting the echo of its own write.</summary>
    public DateTimeOffset? AppliedAt { get; private set; }

    /// <summary>A loaded read that carries the dino's current colors rather than the species' default palette.</summary>
    public bool IsCompleteLiveRead => Loaded && !UsingDefaultSkin;

    /// <summary>Takes another read's observed colors/indices as the new baseline. Nothing is adopted until the
    /// editor's own latest confirmed apply is older than <paramref name="applyGrace"/>; the visible state is only
    /// replaced while no unsaved local draft exists (`IsDirty`).</summary>
    public void AdoptLive(SkinEditorModel live, TimeSpan applyGrace)
    {
        // Baseline colors, indices and locks are always taken over. The visible draft is replaced
        // only when IsDirty is false.
        if (!live.IsCompleteLiveRead || live.DraftKey != DraftKey) return;  // default palette / next dino: no adoption
        // Skip during the grace right after our own apply, so the late echo of that exact write isn't misread as a divergence.
        if (AppliedAt is { } appliedAt && DateTimeOffset.UtcNow - appliedAt < applyGrace) return;
        foreach (var (id, loaded) in live._loaded) _loaded[id] = loaded;
        // When the live read's indices fell back to defaults, the existing baseline indices are
        // kept.
        _loadedIndices = (live.IndicesFromDefaults ? _loadedIndices.Variation : live.Variation,
                          live.IndicesFromDefaults ? _loadedIndices.Pattern : live.Pattern,
                          live.IndicesFromDefaults ? _loadedIndices.Theme : live.Theme);
        _locked.Clear();
        foreach (var locked in live._locked) _locked.Add(locked);
        UsingDefaultSkin = false;
        if (IsDirty) return;
        foreach (var (id, loaded) in _loaded) _colors[id] = loaded;
        (Variation, Pattern, Theme) = _loadedIndices;
    }

    /// <summary>
    /// Returns an entry for every region, with gray for any region that has no draft color.
    /// </summary>
    public IReadOnlyDictionary<string, string> Colors() =>
        Regions.ToDictionary(r => r.Id, r => ColorOf(r.Id), StringComparer.OrdinalIgnoreCase);

    /// <summary>Only a sent request with a job id reads as applying; anything else is reported as not confirmed.</summary>
    public static string DescribeApplyResult(ApplyLiveSkinResponseDto? result) =>
        result is { Sent: true, JobId: { Length: > 0 } }
            ? ApplyingText
            : Loc.T("Ov_Skin_ApplyNotConfirmedShort");

    /// <summary>
    /// For example, " abc123 " becomes "#ABC123". On failure, normalized is set to an empty string.
    /// </summary>
    public static bool TryNormalizeHex(string? hex, out string normalized)
    {
        normalized = "";
        if (!TryParseHex(hex, out var r, out var g, out var b)) return false;
        normalized = ToHex(r, g, b);
        return true;
    }

    public static bool TryParseHex(string? hex, out int r, out int g, out int b)
    {
        r = g = b = 0;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        var value = hex.Trim();
        if (value.StartsWith('#')) value = value[1..];
        // Requires exactly six hex digits after an optional '#', so a shorthand like "#FFF" is
        // rejected. Uri.IsHexDigit accepts both letter cases.
        if (value.Length != 6 || !value.All(Uri.IsHexDigit)) return false;
        r = int.Parse(value[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        g = int.Parse(value.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        b = int.Parse(value.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Each channel is clamped before formatting, so 300 becomes FF and -5 becomes 00.
    /// </summary>
    public static string ToHex(int r, int g, int b) =>
        $"#{Math.Clamp(r, 0, 255):X2}{Math.Clamp(g, 0, 255):X2}{Math.Clamp(b, 0, 255):X2}";

    /// <summary>
    /// All or nothing: a single missing or invalid region returns false, leaving colors partly
    /// filled.
    /// </summary>
    private static bool TryCompleteColors(IReadOnlyDictionary<string, string>? source, out Dictionary<string, string> colors)
    {
        colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (source == null) return false;
        foreach (var (id, _) in Regions)
        {
            var hex = source.FirstOrDefault(kv => string.Equals(kv.Key, id, StringComparison.OrdinalIgnoreCase)).Value;
            if (!TryNormalizeHex(hex, out var normalized)) return false;
            colors[id] = normalized;
        }
        return true;
    }
}
