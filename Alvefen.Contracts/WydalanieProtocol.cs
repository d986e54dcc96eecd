namespace Alvefen.Contracts;

using System.Text.RegularExpressions;

/// <summary>
/// Wire-level constants shared by the dispatcher (server side) and the ARK mod (game
/// side).
/// </summary>
public static class WydalanieProtocol
{
    /// <summary>
    /// Sub-key under the reserved <c>mod.&lt;key&gt;.*</c> rehome namespace (ADR-033):
    /// the full command key becomes <c>mod.wydalanie.command</c> etc.
    /// </summary>
    public const string ModKey = "wydalanie";

    /// <summary>JSON <c>type</c> discriminator for the policy document.</summary>
    public const string Policy = "mod.wydalanie.policy";

    /// <summary>JSON <c>type</c> discriminator for a command going to the mod.</summary>
    public const string Command = "mod.wydalanie.command";

    /// <summary>JSON <c>type</c> discriminator for a result coming back.</summary>
    public const string Result = "mod.wydalanie.result";

    /// <summary>JSON <c>type</c> discriminator for the online/status snapshot.</summary>
    public const string Status = "mod.wydalanie.status";

    /// <summary>Minimum agent version that speaks <c>mod.*</c> knowledge (ADR-033).</summary>
    public const string MinAgentVersion = "2.4.0";

    /// <summary>
    /// How long the API waits for the mod's result, measured from the moment <b>the
    /// agent confirms it wrote the command file</b> (not from the API's own submit).
    /// Agent and API are independent processes, so the two waits run
    /// concurrently rather than back to back.
    /// </summary>
    public const int ApiWaitSeconds = 10;

    /// <summary>
    /// How long the agent keeps polling the command folder for the mod's result file
    /// before giving up, <b>counted from the moment it wrote the command file</b>. Shorter
    /// than <see cref="ApiWaitSeconds"/>, so the agent gives up before the API does.
    /// </summary>
    public const int AgentWaitSeconds = 7;

    /// <summary>
    /// Maximum age of a command file the mod will still act on when it reads it.
    /// Commands survive a short mod restart, but a stale file is never acted on after
    /// a long outage.
    /// </summary>
    public const int CommandMaxAgeSeconds = 6;

    /// <summary>
    /// Maximum age of <c>mod_heartbeat_at</c> before a previously-reported mod is
    /// downgraded to <see cref="WydalanieModState.ModNotLoaded"/> when computing the
    /// status file.
    /// </summary>
    public const int ModHeartbeatMaxAgeSeconds = 10;

    /// <summary>
    /// How long an <c>active</c> status file stays trusted, measured from
    /// <c>observed_at</c>. After this the API treats the mod as if it were gone
    /// (regardless of module state) and falls back to the offline shortcut. The bound
    /// is deliberately under 1 minute: the status+action pairing within one scan must
    /// reference the same status document, and a document read just before expiry must
    /// not authorize an action on freshly-rebooted servers whose player list changed
    /// (scan/security finding AS-2).
    /// </summary>
    public const int StatusMaxAgeSeconds = 30;

    /// <summary>
    /// Hard cap on the players the mod enumerates into one status snapshot, so a
    /// runaway player list degrades to a truncated enumeration rather than to an
    /// unusable status file (scan/security finding AS-3).
    /// </summary>
    public const int MaxPlayersPerStatus = 200;

    /// <summary>SteamID64 shape: 17 digits starting with 7656119.</summary>
    public static bool IsSteamId64(string? value)
    {
        // The null check comes first because Regex.IsMatch throws on a null input instead of
        // returning false.
        return value is not null && SteamIdShape.IsMatch(value);
    }

    /// <summary>
    /// [0-9] matches only ASCII digits, whereas \d in .NET would also accept other Unicode decimal
    /// digits. The pattern is anchored at both ends: 7 fixed digits plus 10 more give the 17-digit
    /// length.
    /// </summary>
    private static readonly Regex SteamIdShape = new(
        @"^7656119[0-9]{10}$",
        RegexOptions.CultureInvariant);
}

/// <summary>The only two actions the mod will ever act on; anything else is a
/// protocol mismatch.</summary>
public static class WydalanieActions
{
    /// <summary>Run the game's own Poop on the caller's dino.</summary>
    public const string Poop = "poop";

    /// <summary>Stop a road already started on this key without running Poop.</summary>
    public const string Stop = "stop";

    /// <summary>True for any action the mod is willing to act on.</summary>
    public static bool IsKnown(string action)
    {
        // This is an exact, case-sensitive comparison, so "Poop" is not a known action and null
        // simply compares unequal.
        return action == Poop || action == Stop;
    }
}

/// <summary>
/// Exact bridge block-reason enum from the physical contract. Each value
/// corresponds to exactly one concrete cause, so the BlockReason wording table
/// remains decidable by exact match rather than substring heuristics.
/// </summary>
public static class WydalanieBridgeReasons
{
    /// <summary>ARK install folder found but <c>AsaApi\Mods\Wydalanie</c> does not exist.</summary>
    public const string ModNotFound = "mod_not_found";

    /// <summary>Some link component on the path is a reparse point (junction/symlink): never created/written/deleted.</summary>
    public const string ReparsePoint = "reparse_point";

    /// <summary>Access to the path was denied.</summary>
    public const string AccessDenied = "access_denied";

    /// <summary>The mod directory could not be created.</summary>
    public const string CreateFailed = "create_failed";

    /// <summary>Every value the API's bridge-block codec accepts; anything else on the wire is a protocol mismatch.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        ModNotFound, ReparsePoint, AccessDenied, CreateFailed,
    };
}

/// <summary>
/// Exact auto-patch <c>state_reason</c> vocabulary from the physical contract.
/// Unknown values are rejected (fail closed). Failed patches are not <c>status</c>
/// words: address-free <c>{anchor_missing|anchor_ambiguous|anchor_order}:{step}</c>
/// reasons instead, where <c>{step}</c> names the patch marker phase that failed.
/// </summary>
public static class WydalanieAutoPatchStates
{
    /// <summary>Bridge file written for one exact source contract; restart is still required.</summary>
    public const string PatchedPendingRestart = "patched_pending_restart";

    /// <summary>Bridge file with our exact marker is present.</summary>
    public const string Active = "active";

    /// <summary>Bridge file exists and is managed by another tool/operator.</summary>
    public const string AlreadyOk = "already_ok";

    /// <summary>Operator disabled auto-patching.</summary>
    public const string Disabled = "disabled";

    /// <summary>Bridge file exists but the bridge cannot read it.</summary>
    public const string NoAccess = "no_access";

    /// <summary>Bridge file exceeds the size ceiling.</summary>
    public const string TooLarge = "too_large";

    /// <summary>Bridge file is not valid UTF-8 text.</summary>
    public const string NotText = "not_text";

    /// <summary>Bridge file could not be replaced within the bounded write attempts.</summary>
    public const string Refused = "refused";

    /// <summary>Backup/temp/swap/fsync/swap-back fault from the underlying operation.</summary>
    public const string IoError = "io_error";

    /// <summary>Bridge file ships a newer protocol version. Terminal until deploy.</summary>
    public const string BridgeNewer = "bridge_newer";

    /// <summary>Build-time generated bytes failed byte-exact structural validation before replacing anything.</summary>
    public const string SanityFailed = "sanity_failed";

    /// <summary>Anchor family: a patch anchor was not found.</summary>
    public const string AnchorMissing = "anchor_missing";

    /// <summary>Anchor family: a patch anchor matched more than once.</summary>
    public const string AnchorAmbiguous = "anchor_ambiguous";

    /// <summary>Anchor family: patch anchors were found out of order.</summary>
    public const string AnchorOrder = "anchor_order";

    /// <summary>
    /// Compose one failed-patch reason: <c>{anchor_missing|anchor_ambiguous|anchor_order}:{step}</c>.
    /// </summary>
    /// <param name="family">One of the three anchor families.</param>
    /// <param name="step">A member of <see cref="Steps"/>.</param>
    /// <returns>The composed reason word.</returns>
    public static string Failure(string family, string step) => family + ":" + step;

    /// <summary>True when <paramref name="value"/> is one of <see cref="Words"/> or a well-formed anchor-failure reason; unknown values are rejected (fail closed).</summary>
    public static bool IsKnown(string? value)
    {
        // Null is never known, and returning here keeps IndexOf below from being called on null.
        if (value is null)
        {
            return false;
        }

        // Fixed words are tried first. None of them contains a colon, so a value that misses here
        // can only still pass as an anchor-failure reason.
        if (Words.Contains(value))
        {
            return true;
        }

        // Only the first colon splits the value: "anchor_missing:tick:x" yields the step "tick:x",
        // which is not in StepSet, so it is rejected below.
        var colon = value.IndexOf(':');
        // A value of -1 means there is no colon at all, and 0 means an empty family as in ":tick";
        // both are unknown.
        if (colon <= 0)
        {
            return false;
        }

        var prefix = value[..colon];
        // The family must match one of the three exactly; other reason words are not families, so
        // "active:tick" is rejected.
        var isAnchorFamily = prefix == AnchorMissing || prefix == AnchorAmbiguous || prefix == AnchorOrder;
        // The step must be an exact, ordinal member of Steps, so an empty step as in
        // "anchor_order:" fails, while "anchor_order:tick_status" passes.
        return isAnchorFamily && StepSet.Contains(value[(colon + 1)..]);
    }

    /// <summary>
    /// The <c>{step}</c> of a well-formed anchor-failure reason; <c>null</c> for every
    /// well-formed <see cref="Words"/> value (patched_pending_restart, active, …) and
    /// for anything unknown.
    /// </summary>
    public static string? StepOf(string? value)
    {
        // A step is split out only after IsKnown passes, so malformed input never yields one.
        // Fixed words pass IsKnown but hold no colon, so colon stays -1 and they map to null.
        var colon = IsKnown(value) ? value!.IndexOf(':') : -1;
        // For example, "anchor_missing:no_dino" has its colon at index 14, giving "no_dino".
        return colon > 0 ? value![(colon + 1)..] : null;
    }

    /// <summary>Every <c>{step}</c> label, in physical marker-phase order.</summary>
    public static readonly IReadOnlyList<string> Steps = new[]
    {
        "dependencies",
        "pending_cmds",
        "bridge_block",
        "handle_command",
        "poop_branch",
        "stop_branch",
        "update_player",
        "no_dino",
        "poop_request",
        "msg_already_running",
        "msg_locked",
        "msg_bleeding",
        "msg_not_needed",
        "msg_crouch_required",
        "msg_started",
        "stop_request",
        "stop_interrupt",
        "tick",
        "tick_inbox",
        "tick_handle_command",
        "tick_online",
        "tick_status",
    };

    /// <summary>Fixed reason words that are not anchor failures.</summary>
    public static readonly IReadOnlySet<string> Words = new HashSet<string>(StringComparer.Ordinal)
    {
        PatchedPendingRestart, Active, AlreadyOk, Disabled, NoAccess, TooLarge,
        NotText, Refused, IoError, BridgeNewer, SanityFailed,
    };

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below Steps. If it were
    /// moved above, Steps would still be null here, the HashSet constructor would throw, and the
    /// whole type would fail to initialize.
    /// </summary>
    private static readonly IReadOnlySet<string> StepSet = new HashSet<string>(Steps, StringComparer.Ordinal);
}

/// <summary>
/// The policy document: the enabled gate and the protocol version in one read.
/// </summary>
/// <param name="V">Protocol version.</param>
/// <param name="Type">Discriminator; must equal <see cref="WydalanieProtocol.Policy"/>.</param>
/// <param name="Enabled">The operator's live on/off switch for the code path.</param>
public sealed record WydalaniePolicyDto(int V, string Type, bool Enabled);

/// <summary>
/// One command file (design: <c>commands/&lt;command_id&gt;.json</c>) — written by the
/// agent, read by the mod.
/// </summary>
/// <param name="V">Protocol version.</param>
/// <param name="Type">Discriminator; must equal <see cref="WydalanieProtocol.Command"/>.</param>
/// <param name="CommandId">Round-correlation id (independent of the scan command id).</param>
/// <param name="SteamId">SteamID64 the action targets.</param>
/// <param name="Action">One of <see cref="WydalanieActions"/>.</param>
public sealed record WydalanieCommandDto(int V, string Type, string CommandId, string SteamId, string Action);

/// <summary>
/// One result file (design: <c>results/&lt;command_id&gt;.json</c>) — written by the
/// mod, read by the agent.
/// </summary>
/// <param name="V">Protocol version.</param>
/// <param name="Type">Discriminator; must equal <see cref="WydalanieProtocol.Result"/>.</param>
/// <param name="CommandId">Copied from the command being answered.</param>
/// <param name="Code">Result code.</param>
public sealed record WydalanieResultDto(int V, string Type, string CommandId, string Code);

/// <summary>
/// The online/status snapshot (design: <c>status/online.json</c>) — written by the mod,
/// read by the agent.
/// </summary>
/// <param name="V">Protocol version.</param>
/// <param name="Type">Discriminator; must equal <see cref="WydalanieProtocol.Status"/>.</param>
/// <param name="State">The <see cref="WydalanieModState"/> snapshot itself.</param>
/// <param name="ModVersion">Mod's own version string.</param>
/// <param name="ModHeartbeatAt">Mod clock at which this snapshot was written.</param>
/// <param name="Players">Online players and their status.</param>
public sealed record WydalanieStatusDto(
    int V,
    string Type,
    string State,
    string ModVersion,
    DateTimeOffset? ModHeartbeatAt,
    IReadOnlyList<WydalaniePlayerStatusDto> Players);
