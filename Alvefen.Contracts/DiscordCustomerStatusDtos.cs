/*
 * Record pairing a known flag with a read-only list of customer license entries.
 */
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record DiscordCustomerStatusDto(
    bool Known,
    IReadOnlyList<DiscordCustomerLicenseDto> Customers);
