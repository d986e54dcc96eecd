/*
 * Immutable record of license state, where Status and ExpiresAt may be null.
 */
using System;

namespace Alvefen.Contracts;

public sealed record EffectiveLicenseStateDto(
    bool Usable,
    LicenseStatus? Status,
    bool IsTrial,
    bool GraceActive,
    DateTimeOffset? ExpiresAt);
