/*
 * Wraps a read-only map from string keys to capability state records.
 */
using System.Collections.Generic;

namespace Alvefen.Contracts;

public sealed record CapabilitiesResponseDto(
    IReadOnlyDictionary<string, CapabilityStateDto> Capabilities);
