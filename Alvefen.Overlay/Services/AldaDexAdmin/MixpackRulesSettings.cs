/*
 * Positional records describe a rules configuration and a page state that holds it beside a node
 * identifier and the raw JSON object; the configuration nests lists of species limits and rule
 * pairs.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// Record value equality means pairs with the same names and minimums compare equal.
/// </summary>
public sealed record MixpackRulePair(string A, string B, double MinA, double MinB);

public sealed record MixpackRulesConfig(
    bool Enabled,
    double MaxDist,
    double MinSpecies,
    double MaxGroup,
    double GraceSec,
    IReadOnlyList<int> WarnSeconds,
    string WarnMessage,
    string PunishMessage,
    double PunishIntervalSec,
    double CombatSec,
    double HungerDrain,
    double ThirstDrain,
    double StaminaDrain,
    double HealthDrain,
    double BleedDamage,
    bool PercentDrain,
    IReadOnlyList<MixpackSpeciesLimit> SpeciesLimits,
    double MinGrowth,
    IReadOnlyList<string> ExemptSpecies,
    string PairMode,
    IReadOnlyList<MixpackRulePair> Pairs);

public sealed record MixpackRulesPageState(
    string NodeId,
    MixpackRulesConfig Config,
    JsonObject Raw);
