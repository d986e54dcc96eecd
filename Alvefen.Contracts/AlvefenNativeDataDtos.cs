/*
 * Carries a runtime player listing together with a source string, as one immutable response
 * record.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>
/// Record equality compares Players by list reference, not by element contents.
/// </summary>
public sealed record AlvefenNativeRuntimePlayersResponseDto(
    string Source,
    IReadOnlyList<AlvefenNativeRuntimePlayerDto> Players);
