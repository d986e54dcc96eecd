/*
 * Pairs a feature key with its effective mode as an immutable record.
 */
namespace Alvefen.Contracts;

public sealed record EffectiveFeatureStateDto(
    string FeatureKey,
    EffectiveFeatureMode Mode);
