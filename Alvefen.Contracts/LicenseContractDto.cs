/*
 * Records a plan's code and name with optional price, currency, duration and server limit, plus
 * when it was captured.
 */
using System;

namespace Alvefen.Contracts;

public sealed record LicenseContractDto(
    string PlanCode,
    string PlanName,
    decimal? MonthlyPrice,
    string? Currency,
    int? DurationMonths,
    int? ServerLimit,
    DateTimeOffset CapturedAt);
