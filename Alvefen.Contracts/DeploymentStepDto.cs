/*
 * Carries one deployment step's key, label, optional start and completion times, and state.
 */
using System;

namespace Alvefen.Contracts;

public sealed record DeploymentStepDto(
    string Key,
    string Label,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    DeploymentStepState State);
