/*
 * Groups one server's tenant, license number and flags with a read-only list of per-feature
 * diagnostic records.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record ServerLicenseDiagnosticDto(
    Guid ServerId,
    Guid TenantId,
    string TenantName,
    bool HasUsableLicense,
    string LicenseNumber,
    bool CountsAgainstServerLimit,
    IReadOnlyList<EffectiveFeatureDiagnosticDto> Features);
