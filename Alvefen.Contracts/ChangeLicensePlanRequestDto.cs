/*
 * Immutable record carrying one plan identifier, a Guid, for a plan change.
 */
using System;

namespace Alvefen.Contracts;

public sealed record ChangeLicensePlanRequestDto(
    Guid LicensePlanId);
