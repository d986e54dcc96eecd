/*
 * Settings records: a typed config, and a page state pairing it with a JSON object.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record AiWipeConfig(
    bool Enabled,
    int IntervalSec,
    string Target,
    IReadOnlyList<int> WarnSeconds,
    string WarnMessage,
    string AnnounceMessage);

/// <summary>
/// Raw stays a mutable JsonObject, and record equality compares it by reference.
/// </summary>
public sealed record AiWipePageState(AiWipeConfig Config, JsonObject Raw);
