/*
 * Pairs a feature key with a flag saying whether it is enabled.
 */
namespace Alvefen.Contracts;

public sealed record LicensePlanFeatureDto(
    string FeatureKey,
    bool Enabled);
