namespace Alvefen.Overlay.Services.AldaDexAdmin;

// Typed, read-only records for the admin pages. They are plain positional records;
// none of them carries [ObservableProperty].

/// <summary>
/// Weather page state: cycle settings, the step list, the available presets and the
/// night brightness settings.
/// </summary>
public sealed record WeatherPageState(bool CycleEnabled, bool Loop, IReadOnlyList<WeatherStep> Steps, IReadOnlyList<string> Presets, bool NightBrightnessEnabled, double NightBrightnessValue);

/// <summary>
/// One per-species rule inside a group-limits state: whether the rule is active and
/// its cap.
/// </summary>
public sealed record GroupLimitsSpeciesRule(bool Active, int Cap);

/// <summary>
/// Group-limits page state for one node. <see cref="Species"/> is the species roster;
/// <see cref="Rules"/> maps a species name to its rule.
/// </summary>
public sealed record GroupLimitsPageState(string NodeId, IReadOnlyList<string> Species, bool Enabled, IReadOnlyDictionary<string, GroupLimitsSpeciesRule> Rules);

/// <summary>
/// Result of an admin action: success, or failure with an error code.
/// </summary>
/// <remarks>See <see cref="AdminActionErrorCodes"/> for the shared constant definitions.</remarks>
public sealed record AdminActionResult(bool Success, string? ErrorCode)
{
    /// <summary>
    /// A success always carries a null ErrorCode, so the two factories never produce a success with
    /// a code. Records compare by value, so every result from this method equals every other one.
    /// </summary>
    public static AdminActionResult Succeeded() => new(Success: true, ErrorCode: null);

    /// <summary>
    /// The code is stored as given and is not checked against AdminActionErrorCodes. Code that must
    /// tell a listed code from any other string should use AdminActionErrorCodes.IsKnown, which
    /// returns false for null and compares ordinally, so "Network_Error" is not known. The code is
    /// never examined here, so an empty string also gives a failed result.
    /// </summary>
    public static AdminActionResult Failed(string errorCode) => new(Success: false, ErrorCode: errorCode);
}

/// <summary>
/// Stable string constants for <see cref="AdminActionResult.ErrorCode"/>.
/// </summary>
public static class AdminActionErrorCodes
{
    /// <summary>A required capability is unavailable right now.</summary>
    public const string CapabilityUnavailable = "capability_unavailable";

    /// <summary>No session is known for the needed player.</summary>
    public const string SessionMissing = "session_missing";

    /// <summary>A session was found but its server context does not match the target's server context.</summary>
    public const string ServerContextMismatch = "server_context_mismatch";

    /// <summary>The target reference was wrong, stale, or otherwise unresolvable.</summary>
    public const string TargetInvalid = "target_invalid";

    /// <summary>Input validation failed.</summary>
    public const string ValidationFailed = "validation_failed";

    /// <summary>The action needs an online path that is not currently available.</summary>
    public const string OnlineRequired = "online_required";

    /// <summary>The remote returned a response this client could not interpret.</summary>
    public const string UnexpectedResponse = "unexpected_response";

    /// <summary>A network-level failure occurred before a response was read.</summary>
    public const string NetworkError = "network_error";

    /// <summary>The remote refused the action.</summary>
    public const string ActionRejected = "action_rejected";

    /// <summary>The caller lacks the required permission.</summary>
    public const string PermissionDenied = "permission_denied";

    /// <summary>The current state could not be read.</summary>
    public const string ReadStateMissing = "read_state_missing";

    /// <summary>The configuration changed since it was read; refresh before another write.</summary>
    public const string ConfigChanged = "config_changed";

    /// <summary>True only when <paramref name="code"/> is one of the constants above.</summary>
    public static bool IsKnown(string? code) => code is not null && Known.Contains(code);

    // Ordinal comparison: the codes are stable identifiers.
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        CapabilityUnavailable, SessionMissing, ServerContextMismatch, TargetInvalid, ValidationFailed, OnlineRequired, UnexpectedResponse, NetworkError, ActionRejected, PermissionDenied, ReadStateMissing, ConfigChanged,
    };
}

/// <summary>
/// A player entry shown in the admin palette.
/// </summary>
public sealed record AdminPalettePlayer(string SteamId, string Name, bool Online);

/// <summary>
/// One top-level admin tab the palette exposes as a jump target.
/// </summary>
public sealed record AdminPaletteTab(string Tab, string Label, string Glyph);

/// <summary>
/// One server subpage the palette exposes as a jump target.
/// </summary>
public sealed record AdminPaletteServerPage(string Group, string Sub, string Label, string Glyph);
