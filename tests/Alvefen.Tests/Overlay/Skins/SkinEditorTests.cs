using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Alvefen.Overlay.Services.SkinCodes;
using Xunit;

namespace Alvefen.Tests.Overlay.Skins;

public class SkinEditorTests
{
    static readonly string[] Regions = ["bodyColor", "markingsColor", "flankColor", "underbellyColor", "detailColor",
        "maleDisplayColor", "eyesColor", "teethColor", "mouthColor", "clawsColor"];

    static Dictionary<string, string> Look(string hex) => Regions.ToDictionary(r => r, _ => hex);

    static OverlaySkinDto Skin(string? species = "Stegosaurus", bool? female = true, OverlaySkinCurrentDto? current = null,
        int patternCount = 4, bool? enabled = true, bool? allowed = true, string? reason = null, bool? hasDino = true,
        IReadOnlyList<string>? locked = null) =>
        new(enabled, allowed, reason, hasDino, species, female, null, current, patternCount, locked);

    static OverlaySkinCurrentDto Current(string hex = "#102030", int? v = 2, int? p = 1, int? t = 3) => new(Look(hex), v, p, t);

    static SkinEditorModel Ready(string hex = "#102030", params string[] locked) =>
        SkinEditorModel.FromOverlaySkin(Skin(current: Current(hex), locked: locked), null);

    [Fact]
    public void Live_read_loads_the_dinos_current_look()
    {
        var model = Ready("#aabbcc", "eyesColor");

        Assert.Equal((true, SkinPageState.Ready, (string?)null, true), (model.Loaded, model.PageState, model.BlockedReason, model.CanApply));
        Assert.Equal(("Stegosaurus", (bool?)true, (int?)2, (int?)1, (int?)3), (model.Species, model.Female, model.Variation, model.Pattern, model.Theme));
        Assert.Equal("#AABBCC", model.ColorOf("clawsColor"));
        Assert.True(model.IsLocked("EYESCOLOR"));
        Assert.True(model.IsCompleteLiveRead);
        Assert.False(model.IndicesFromDefaults);
        Assert.Equal([0, 1, 2, 3], model.PatternOptions);
    }

    [Fact]
    public void Incomplete_current_look_falls_back_to_the_species_defaults()
    {
        var partial = new OverlaySkinCurrentDto(new Dictionary<string, string>(Look("#111111")) { ["eyesColor"] = "oops" }, 1, 9, 1);
        var model = SkinEditorModel.FromOverlaySkin(Skin(current: partial, patternCount: 0), null);

        Assert.True(model.Loaded);
        Assert.True(model.UsingDefaultSkin);
        Assert.True(model.IndicesFromDefaults);
        Assert.False(model.IsCompleteLiveRead);
        Assert.Equal((4, (int?)0, (int?)0, (int?)0), (model.PatternCount, model.Variation, model.Pattern, model.Theme));
        Assert.Equal(SkinDefaults.PaletteFor("Stegosaurus")!["bodyColor"], model.ColorOf("bodyColor"));
        Assert.Equal("#E8E2D0", model.ColorOf("teethColor"));

        // A pattern beyond the species' count falls back to the first; missing indices read as defaults.
        var outOfRange = SkinEditorModel.FromOverlaySkin(Skin(current: Current(p: 7, t: null)), null);
        Assert.Equal(((int?)0, (int?)0, true), (outOfRange.Pattern, outOfRange.Theme, outOfRange.IndicesFromDefaults));
        Assert.False(outOfRange.UsingDefaultSkin);
    }

    [Fact]
    public void Player_snapshot_names_the_dino_before_the_skin_read()
    {
        var player = CurrentPlayerSnapshot.Initial(DateTimeOffset.UnixEpoch) with
        {
            Presence = DinoPresence.Active,
            Dino = new CurrentDinoIdentity("Triceratops", false, 0.5, "test"),
        };
        var mismatch = SkinEditorModel.FromOverlaySkin(Skin(current: Current()), null, player);
        Assert.Equal((SkinPageState.SkinUnavailable, Loc.T("Ov_Skin_SpeciesMismatch")), (mismatch.PageState, mismatch.BlockedReason));

        // Without a dino from the snapshot or the read, the snapshot's "no active dino" decides.
        var noDino = SkinEditorModel.FromOverlaySkin(Skin(species: null, hasDino: null), null,
            player with { Presence = DinoPresence.NoActiveDino, Dino = null });
        Assert.Equal((SkinPageState.NoActiveDino, SkinEditorModel.NoDinoText), (noDino.PageState, noDino.BlockedReason));
    }

    public static TheoryData<OverlaySkinDto?, ApiError?, SkinPageState, string> Blocked => new()
    {
        { null, new ApiError("skin_live_disabled", ""), SkinPageState.AccessDenied, "Ov_Skin_LiveDisabled" },
        { null, new ApiError("skin_live_not_allowed", ""), SkinPageState.AccessDenied, "Ov_Skin_LiveNotAllowed" },
        { null, new ApiError("overlay_token_invalid", "x"), SkinPageState.SkinUnavailable, "Live_NotConnected" },
        { null, new ApiError("http_500", ""), SkinPageState.Error, "Ov_Skin_LoadFailed" },
        { null, null, SkinPageState.Error, "Ov_Skin_LoadFailed" },
        { Skin(enabled: null), null, SkinPageState.AccessDenied, "Ov_Skin_LiveDisabled" },
        { Skin(allowed: false), null, SkinPageState.AccessDenied, "Ov_Skin_LiveNotAllowed" },
        { Skin(species: " ", hasDino: true), null, SkinPageState.NoActiveDino, "Live_NoActiveDinoSentence" },
        { Skin(female: null), null, SkinPageState.SkinUnavailable, "Ov_Skin_LoadFailed" },
        { Skin(species: "Unknownosaurus"), null, SkinPageState.SkinUnavailable, "Ov_Skin_LoadFailed" },
    };

    [Theory]
    [MemberData(nameof(Blocked))]
    public void Unusable_reads_block_the_editor_with_a_reason(OverlaySkinDto? skin, ApiError? error, SkinPageState state, string key)
    {
        var model = SkinEditorModel.FromOverlaySkin(skin, error);
        Assert.Equal((false, false, state, Loc.T(key)), (model.Loaded, model.CanApply, model.PageState, model.BlockedReason));
    }

    [Fact]
    public void Servers_own_refusal_reason_is_shown_as_is()
    {
        Assert.Equal("Admins only", SkinEditorModel.FromOverlaySkin(null, new ApiError("skin_live_not_allowed", "Admins only")).BlockedReason);
        Assert.Equal("Event", SkinEditorModel.FromOverlaySkin(Skin(allowed: false, reason: "Event"), null).BlockedReason);
    }

    [Fact]
    public void Edits_are_validated_and_can_be_reset()
    {
        var model = Ready("#102030", "eyesColor");

        Assert.False(model.SetColor("eyesColor", "#FFFFFF"));
        Assert.False(model.SetColor("wingColor", "#FFFFFF"));
        Assert.False(model.SetColor("bodyColor", "#ABCDEG"));
        Assert.False(model.IsDirty);
        Assert.True(model.SetColor("bodyColor", " ffeedd "));
        Assert.Equal(("#FFEEDD", "#102030", true), (model.ColorOf("bodyColor"), model.LoadedColorOf("bodyColor"), model.IsDirty));

        Assert.False(model.SetPattern(4));
        Assert.False(model.SetPattern(-1));
        Assert.True(model.SetPattern(3));
        Assert.False(model.SetVariation(-1));
        Assert.True(model.SetVariation(9));

        model.ResetRegion("bodyColor");
        Assert.Equal("#102030", model.ColorOf("bodyColor"));
        model.SetColor("flankColor", "#000001");
        model.ResetAll();
        Assert.Equal(("#102030", (int?)2, (int?)1, (int?)3, false), (model.ColorOf("flankColor"), model.Variation, model.Pattern, model.Theme, model.IsDirty));

        var blocked = SkinEditorModel.FromOverlaySkin(null, null);
        Assert.False(blocked.SetColor("bodyColor", "#FFFFFF"));
        Assert.Equal("#808080", blocked.ColorOf("bodyColor"));
    }

    [Fact]
    public void Presets_and_imported_codes_load_only_onto_the_same_species()
    {
        var preset = new SkinPresetDto(Guid.NewGuid(), "p", "STEGOSAURUS ", new Dictionary<string, string>
            { ["BODYCOLOR"] = "#aa0000", ["eyesColor"] = "#bb0000", ["clawsColor"] = "nope" }, true, DateTimeOffset.UnixEpoch, 5, 9, 1);

        Assert.Equal(PresetLoadResult.EditorNotReady, SkinEditorModel.FromOverlaySkin(null, null).LoadPreset(preset));
        Assert.Equal(PresetLoadResult.WrongSpecies, Ready().LoadPreset(preset with { Species = "Triceratops" }));
        Assert.Equal(PresetLoadResult.NoValidColors, Ready("#102030", "bodyColor").LoadPreset(preset with { Colors = new Dictionary<string, string> { ["bodyColor"] = "#aa0000" } }));

        var model = Ready("#102030", "eyesColor");
        Assert.Equal(PresetLoadResult.Loaded, model.LoadPreset(preset));
        Assert.Equal(("#AA0000", "#102030", "#102030"), (model.ColorOf("bodyColor"), model.ColorOf("eyesColor"), model.ColorOf("clawsColor")));
        Assert.Equal(((int?)5, (int?)1, (int?)1, true), (model.Variation, model.Pattern, model.Theme, model.IsDirty));

        var imported = new ImportedSkin("Nyors Overlay", null!, null, 4, 2, null, new Dictionary<string, string> { ["mouthColor"] = "#00ff00" });
        var other = Ready();
        Assert.Equal(PresetLoadResult.Loaded, other.LoadImported(imported));
        Assert.Equal(("#00FF00", (int?)4, (int?)2, (int?)3), (other.ColorOf("mouthColor"), other.Variation, other.Pattern, other.Theme));
        Assert.Equal(PresetLoadResult.WrongSpecies, other.LoadImported(imported with { Species = "Rex" }));
        Assert.Equal(PresetLoadResult.NoValidColors, other.LoadImported(imported with { Colors = new Dictionary<string, string> { ["hornColor"] = "#00ff00" } }));
    }

    [Fact]
    public void Applied_state_becomes_clean_only_when_nothing_changed_in_flight()
    {
        var model = Ready();
        model.SetColor("bodyColor", "#ABCDEF");
        model.MarkApplied(model.Colors(), model.Variation, model.Pattern, model.Theme);
        Assert.False(model.IsDirty);
        Assert.NotNull(model.AppliedAt);
        Assert.Equal("#ABCDEF", model.LoadedColorOf("bodyColor"));

        var sent = model.Colors();
        model.SetColor("bodyColor", "#000000");
        model.MarkApplied(sent, model.Variation, model.Pattern, model.Theme);
        Assert.True(model.IsDirty);

        Assert.Equal(SkinEditorModel.ApplyingText, SkinEditorModel.DescribeApplyResult(new ApplyLiveSkinResponseDto(true, null, "web", "job1")));
        Assert.Equal(Loc.T("Ov_Skin_ApplyNotConfirmedShort"), SkinEditorModel.DescribeApplyResult(new ApplyLiveSkinResponseDto(true, null, "web", "")));
        Assert.Equal(Loc.T("Ov_Skin_ApplyNotConfirmedShort"), SkinEditorModel.DescribeApplyResult(new ApplyLiveSkinResponseDto(false, null, "web", "job1")));
    }

    [Fact]
    public void Draft_survives_rereads_of_the_same_dino_and_adopts_their_truth_when_clean()
    {
        SkinEditorDrafts.Clear();
        try
        {
            var draft = SkinEditorDrafts.Resolve(Ready("#111111"));
            Assert.Same(draft, SkinEditorDrafts.Current);

            Assert.Same(draft, SkinEditorDrafts.Resolve(Ready("#222222", "eyesColor")));
            Assert.Equal("#222222", draft.ColorOf("bodyColor"));
            Assert.True(draft.IsLocked("eyesColor"));

            draft.SetColor("bodyColor", "#ABCDEF");
            Assert.Same(draft, SkinEditorDrafts.Resolve(Ready("#333333")));
            // Unsaved edits stay visible; only the baseline moves.
            Assert.Equal(("#ABCDEF", "#333333", "#222222", true), (draft.ColorOf("bodyColor"), draft.LoadedColorOf("bodyColor"), draft.ColorOf("flankColor"), draft.IsDirty));
            Assert.False(draft.IsLocked("eyesColor"));

            // A default-palette read carries no truth to adopt.
            SkinEditorDrafts.Resolve(SkinEditorModel.FromOverlaySkin(Skin(), null));
            Assert.Equal("#333333", draft.LoadedColorOf("flankColor"));

            // A failed read keeps the draft; a read with no dino does not.
            Assert.Same(draft, SkinEditorDrafts.Resolve(SkinEditorModel.FromOverlaySkin(null, new ApiError("http_502", ""))));
            var noDino = SkinEditorModel.FromOverlaySkin(Skin(species: null, hasDino: false), null);
            Assert.Same(noDino, SkinEditorDrafts.Resolve(noDino));

            // Right after its own apply, the editor ignores the echo of that write.
            draft.MarkApplied(draft.Colors(), draft.Variation, draft.Pattern, draft.Theme);
            SkinEditorDrafts.Resolve(Ready("#444444"));
            Assert.Equal("#222222", draft.LoadedColorOf("flankColor"));

            // Another dino starts a new draft.
            var female = SkinEditorModel.FromOverlaySkin(Skin(female: false, current: Current()), null);
            Assert.Same(female, SkinEditorDrafts.Resolve(female));
            Assert.Same(female, SkinEditorDrafts.Current);
        }
        finally
        {
            SkinEditorDrafts.Clear();
        }
    }

    [Fact]
    public void Adopted_read_without_indices_keeps_the_known_ones()
    {
        var model = Ready();
        model.AdoptLive(SkinEditorModel.FromOverlaySkin(Skin(current: Current("#555555", v: null)), null), TimeSpan.Zero);
        Assert.Equal(("#555555", (int?)2, (int?)1, (int?)3), (model.ColorOf("bodyColor"), model.Variation, model.Pattern, model.Theme));
        model.AdoptLive(SkinEditorModel.FromOverlaySkin(Skin(current: Current("#555555", 6, 0, 1)), null), TimeSpan.Zero);
        Assert.Equal(((int?)6, (int?)0, (int?)1), (model.Variation, model.Pattern, model.Theme));
    }

    [Fact]
    public void Shop_preview_palette_is_drawn_only_for_a_matching_complete_record()
    {
        var skin = new ShopSkinDto("s1", "Moss", null, " stegosaurus", false, 10, null, null, null);
        SkinPalettesResponseDto Records(params SkinPaletteDto[] shop) => new(shop, []);
        SkinPaletteDto Rec(string? species = "Stegosaurus", bool all = false, int count = 10) =>
            new("s1", species, all, Look("#123456").Take(count).ToDictionary(), 3, 2);

        Assert.Equal(((SkinPaletteDto?)null, SkinPreviewRules.Miss.NoData), SkinPreviewRules.PaletteFor(skin, null));
        Assert.Equal(SkinPreviewRules.Miss.NoPalette, SkinPreviewRules.PaletteFor(skin, Records(Rec() with { ShopSkinId = "s2" })).Miss);
        Assert.Equal(SkinPreviewRules.Miss.SpeciesMismatch, SkinPreviewRules.PaletteFor(skin, Records(Rec("Triceratops"))).Miss);
        Assert.Equal(SkinPreviewRules.Miss.SpeciesMismatch, SkinPreviewRules.PaletteFor(skin with { Species = null }, Records(Rec())).Miss);
        Assert.Equal(SkinPreviewRules.Miss.NoPalette, SkinPreviewRules.PaletteFor(skin, Records(Rec(count: 9))).Miss);
        var ok = Rec();
        Assert.Equal((ok, SkinPreviewRules.Miss.None), SkinPreviewRules.PaletteFor(skin, Records(ok)));
        Assert.Equal(SkinPreviewRules.Miss.AllSpecies, SkinPreviewRules.PaletteFor(skin, Records(Rec(null, all: true, count: 2))).Miss);
        Assert.Equal(SkinPreviewRules.Miss.AllSpecies, SkinPreviewRules.PaletteFor(skin with { AllSpecies = true }, Records(Rec("Rex"))).Miss);
    }

    [Fact]
    public void Preview_pattern_counts_are_capped_by_game_and_model()
    {
        Assert.Equal(3, SkinPreviewRules.GamePatterns(null, 3));
        Assert.Equal(2, SkinPreviewRules.GamePatterns(2, 3));
        Assert.Equal(1, SkinPreviewRules.GamePatterns(0, 0));
        Assert.Equal(2, SkinPreviewRules.PreviewPatterns(3, 2));
        Assert.Equal(1, SkinPreviewRules.PreviewPatterns(3, 0));
        Assert.Equal(1, SkinPreviewRules.PreviewPatterns(0, 5));
        Assert.Equal(2, SkinPreviewRules.ClampPattern(7, 3));
        Assert.Equal(0, SkinPreviewRules.ClampPattern(-1, 3));
    }

    [Fact]
    public void Current_look_needs_a_dino_and_every_region()
    {
        var look = SkinPreviewRules.CurrentLook(Skin(species: " Stegosaurus ", current: Current(p: -1)))!.Value;
        Assert.Equal(("Stegosaurus", (int?)null, "#102030"), (look.Species, look.Pattern, look.Colors["eyesColor"]));
        Assert.Equal(2, SkinPreviewRules.CurrentLook(Skin(current: Current(p: 2)))!.Value.Pattern);

        Assert.Null(SkinPreviewRules.CurrentLook(null));
        Assert.Null(SkinPreviewRules.CurrentLook(Skin(hasDino: false, current: Current())));
        Assert.Null(SkinPreviewRules.CurrentLook(Skin()));
        var partial = Look("#102030");
        partial.Remove("clawsColor");
        Assert.Null(SkinPreviewRules.CurrentLook(Skin(current: new OverlaySkinCurrentDto(partial, 0, 0, 0))));
    }
}
