using System.Text.Json.Nodes;
using Alvefen.Contracts;
using Alvefen.Overlay.Services;
using Xunit;

namespace Alvefen.Tests.Overlay.Garage;

[Collection(OverlayStaticState.Name)]
public sealed class GarageTests
{
    private static readonly DateTimeOffset T0 = new(2026, 5, 14, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Cooldown_CountsDownPerKindAndActionFromTheServerError()
    {
        var now = T0;
        var state = new GarageCooldownState(() => now);
        var error = new ApiError("garage_cooldown", "", 90, new GarageErrorDetailsDto("cooldown", CooldownType: "swap"));

        state.Start("dino-1", GarageCooldownState.CooldownSeconds(error)!.Value, GarageCooldownState.KindOf(error));

        Assert.Equal(90, state.RemainingSeconds("dino-1", GarageAction.Swap));
        Assert.Equal(0, state.RemainingSeconds("dino-1", GarageAction.Pack));
        Assert.Equal(90, state.RemainingSeconds("dino-1"));
        now = T0.AddSeconds(30.5);
        Assert.Equal(60, state.RemainingSeconds("dino-1", GarageAction.Swap));

        state.Start("dino-1", 20);
        Assert.Equal(20, state.RemainingSeconds("dino-1", GarageAction.Unpack));
        now = T0.AddSeconds(90);
        Assert.False(state.IsActive("dino-1"));
    }

    [Fact]
    public void Cooldown_DoesNotLeakIntoAnotherScopeAndIsClamped()
    {
        var state = new GarageCooldownState(() => T0);

        state.Start("dino-1", 60);
        Assert.Equal(0, state.RemainingSeconds("dino-2"));
        Assert.Equal(0, state.RemainingSeconds("dino-1"));

        state.Start("dino-1", int.MaxValue);
        state.Start("dino-2", 30);
        Assert.Equal(0, state.RemainingSeconds("dino-1"));
        state.Start("dino-2", int.MaxValue);
        Assert.Equal(ApiErrorParser.MaxRetryAfterSeconds, state.RemainingSeconds("dino-2"));
        state.Start("dino-2", -5);
        Assert.False(state.IsActive("dino-2"));
    }

    [Fact]
    public void Cooldown_OnlyAnAuthoritativeCooldownErrorStartsOne()
    {
        Assert.Equal(ApiErrorParser.MaxRetryAfterSeconds, GarageCooldownState.CooldownSeconds(new ApiError("garage_cooldown", "", 999_999)));
        Assert.Null(GarageCooldownState.CooldownSeconds(new ApiError("garage_cooldown", "")));
        Assert.Null(GarageCooldownState.CooldownSeconds(new ApiError("provider_rate_limited", "", 30)));
        Assert.Null(GarageCooldownState.CooldownSeconds(null));
        Assert.Equal("Any", GarageCooldownState.KindOf(new ApiError("garage_cooldown", "", 5, new GarageErrorDetailsDto("cooldown", CooldownType: "other"))).ToString());
        Assert.Equal("Garage", GarageCooldownState.KindOf(new ApiError("garage_cooldown", "", 5, new GarageErrorDetailsDto("cooldown", CooldownType: "garage"))).ToString());

        Assert.Equal((false, "wait"), GarageCooldownState.Gate(true, "park", 12, "wait"));
        Assert.Equal((false, "no dino"), GarageCooldownState.Gate(false, "no dino", 12, "wait"));
        Assert.Equal((true, "park"), GarageCooldownState.Gate(true, "park", 0, "wait"));
    }

    [Fact]
    public void ErrorText_DescribesEachKindOfGarageRefusal()
    {
        static ApiError Garage(GarageErrorDetailsDto details, int? retry = null) => new("garage_x", "server text", retry, details);

        Assert.Null(GarageErrorText.Describe(new ApiError("garage_cooldown", "x")));
        Assert.Equal(Loc.F("Ov_Garage_Err_CooldownSwap", GarageErrorText.Duration(40)),
            GarageErrorText.Describe(Garage(new("cooldown", CooldownType: "swap"), retry: 99), remainingSeconds: 40));
        Assert.Equal(Loc.F("Ov_Garage_Err_CooldownGarage", GarageErrorText.Duration(99)),
            GarageErrorText.Describe(Garage(new("cooldown", CooldownType: "garage"), retry: 99)));
        Assert.Equal(Loc.T("Ov_Error_GarageCooldown"), GarageErrorText.Describe(Garage(new("cooldown"))));
        Assert.Equal(GarageErrorText.Requirement("health", 50, 80, atMost: true),
            GarageErrorText.Describe(Garage(new("requirement", Metric: "health", Comparison: "max", Required: 50, Actual: 80))));
        Assert.Null(GarageErrorText.Describe(Garage(new("requirement", Metric: "growth"))));
        Assert.Equal(Loc.F("Ov_Error_GarageFullCount", 15, 15), GarageErrorText.Describe(Garage(new("full", Used: 15, Max: 15))));
        Assert.Equal(Loc.T("Ov_Error_GarageFull"), GarageErrorText.Describe(Garage(new("full", Used: 15))));
        Assert.Equal(Loc.F("Ov_Garage_Err_Pending", GarageErrorText.Duration(0)), GarageErrorText.Describe(Garage(new("pending"))));
        Assert.Equal(Loc.F("Ov_Garage_Err_ServerReason", "too far"), GarageErrorText.Describe(Garage(new("rejected", ServerReason: "too far"))));
        Assert.Equal(Loc.T("Ov_Error_GarageRejected"), GarageErrorText.Describe(Garage(new("rejected", ServerReason: " "))));
        Assert.Null(GarageErrorText.Describe(Garage(new("unheard_of"))));
    }

    [Fact]
    public void ErrorText_AnUnconfirmedParkTellsARunningDelayFromBrokenRules()
    {
        var running = new ApiError("garage_unconfirmed", "", null,
            new GarageErrorDetailsDto("unconfirmed", WaitedSeconds: 10, ParkDelaySeconds: 30, MinDistanceM: 50, CurrentGrowthPct: 71));
        var ranOut = new ApiError("garage_unconfirmed", "", null, new GarageErrorDetailsDto("unconfirmed", WaitedSeconds: 45));

        Assert.True(GarageErrorText.IsStillRunning(running));
        Assert.Equal(
            Loc.F("Ov_Garage_Err_ParkStillRunning", GarageErrorText.Duration(30))
            + " " + Loc.F("Ov_Garage_Err_ServerRules", Loc.F("Ov_Garage_Rule_Delay", GarageErrorText.Duration(30)) + " · " + Loc.F("Ov_Garage_Rule_Distance", 50))
            + " " + Loc.F("Ov_Garage_Err_YourDino", GarageErrorText.Metric("growth") + " " + Loc.Percent(71)),
            GarageErrorText.Describe(running));
        Assert.False(GarageErrorText.IsStillRunning(ranOut));
        Assert.Equal(Loc.F("Ov_Garage_Err_Unconfirmed", GarageErrorText.Duration(45)), GarageErrorText.Describe(ranOut));
    }

    [Fact]
    public void ErrorText_DurationAndMetricAndDecisionText()
    {
        Assert.Equal(Loc.F("Ov_Duration_Seconds", 0), GarageErrorText.Duration(-5));
        Assert.Equal(Loc.F("Ov_Duration_MinutesSeconds", 3, "07"), GarageErrorText.Duration(187));
        Assert.Equal(Loc.F("Ov_Duration_HoursMinutes", 2, "05"), GarageErrorText.Duration(7500));
        Assert.Equal(Loc.T("Ov_Garage_Metric_Food"), GarageErrorText.Metric(" Hunger "));
        Assert.Equal("armor", GarageErrorText.Metric("Armor"));
        Assert.Equal("?", GarageErrorText.Metric(" "));

        Assert.Equal("", GarageErrorText.DecisionText(GarageActionDecision.Ok));
        Assert.Equal(Loc.F("Ov_Error_GarageFullCount", 15, 15),
            GarageErrorText.DecisionText(new GarageActionDecision(false, "garage_full", "voll", Actual: 15, Required: 15)));
        Assert.Equal(Loc.F("Ov_Garage_Err_SpeciesMismatch", "?", "Rex"),
            GarageErrorText.DecisionText(new GarageActionDecision(false, "garage_species_mismatch", null), "-", " Rex "));
        Assert.Equal(Loc.T("Ov_Garage_Err_HealthUnknown"),
            GarageErrorText.DecisionText(new GarageActionDecision(false, "garage_health_required", null)));
        Assert.Equal("server says no", GarageErrorText.DecisionText(new GarageActionDecision(false, "garage_other", "server says no")));
    }

    [Fact]
    public void Vitals_AcceptOnlyFractionsWithinTolerance()
    {
        var row = JsonNode.Parse("""{"health":"0.5","stats":{"growth":1.004},"hunger":-0.004,"thirst":1.2}""");

        Assert.Equal(1d, GarageVitals.Fraction(row, "growth", "stats.growth"));
        Assert.Equal(0d, GarageVitals.Fraction(row, "hunger"));
        Assert.Null(GarageVitals.Fraction(row, "thirst"));
        Assert.Null(GarageVitals.Fraction(row, "health"));
        Assert.Null(GarageVitals.Fraction(row, "stamina"));
        Assert.Null(GarageVitals.Fraction(double.NaN));
        Assert.Equal(0.42, GarageVitals.Fraction(0.42));
    }
}
