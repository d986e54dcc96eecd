/*
 * Carries one overlay version with its usage count and percentage.
 */
using System;

namespace Alvefen.Contracts
{
    public sealed record OverlayVersionUsageDto(
        string Version,
        int Count,
        double Percentage
    );
}
