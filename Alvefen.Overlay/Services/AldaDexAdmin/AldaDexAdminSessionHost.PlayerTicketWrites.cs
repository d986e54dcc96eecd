/*
 * Implements the player and ticket write actions of the admin session host, plus the capability
 * refresh that runs before them. Each public write method hands ExecuteAsync (player) or
 * ExecuteTicketAsync (ticket) a capability, a lambda that turns the expected server id into
 * dispatch arguments or an error code, changed-field labels, a reason and an optional guard error.
 * ExecuteAsync checks these in a fixed order and authorizes. Then, under the navigation gate, it
 * loads the player page, rediscovers hashes, reclassifies the capability, dispatches and audits.
 * RefreshCapabilitiesCoreAsync follows the same prepare-and-discover path to fill _capabilities,
 * _capabilityReasons and the capability cache, and the cache is dropped when the expected server
 * id changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>Intent-level AldaDex admin host backed by browser-gated staff hashes.</summary>
/// <remarks>
/// All actions are serialized through <see cref="WebViewAccessGate"/> so that
/// navigation-and-discovery and dispatch run atomically with respect to other
/// browser side effects.
/// </remarks>
public sealed partial class AldaDexAdminSessionHost : IAldaDexAdminSessionHost
{
    /// <summary>Runs navigation and discovery for the given scope and updates the
    /// per-capability map. Ticket actions are refreshed against their own ticket
    /// page; player actions are served from the cache when every relevant entry
    /// is still fresh, otherwise the player page is loaded and rediscovered under
    /// the navigation gate.</summary>
    private async Task RefreshCapabilitiesCoreAsync(
        bool isTicketScope, string? targetId, bool forceRefresh, CancellationToken ct)
    {
        // A server change is a real context change, same as session loss —
        // nothing discovered against the old server may be reused.
        MaybeInvalidateForServerChange();

        // The scope label keys both the cache lookup and the cache write below, so ticket and
        // player entries for the same capability never collide.
        var scope = isTicketScope ? "ticket" : "player";
        // Ticket actions: own page, own cache scope. Server sub-page actions
        // are excluded from both scopes here.
        var relevantCapabilities = AdminCapabilityNames.ActionNames
            .Where(kv => TicketScopedCapabilities.Contains(kv.Key) == isTicketScope
                         && !ServerSubPageByCapability.ContainsKey(kv.Key))
            .ToList();

        // Ticket scope hands everything to RefreshRouteCapabilitiesAsync and returns, so the
        // player cache fast path and the gate taken below are not used for it.
        if (isTicketScope)
        {
            var serverId = _getExpectedAldaDexServerId();
            // A blank server id or blank ticket id yields a null URL, which is passed on rather
            // than rejected here.
            var ticketUrl = string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(targetId)
                ? null
                : _buildTicketUrl(serverId, targetId);
            await RefreshRouteCapabilitiesAsync(scope, ticketUrl, relevantCapabilities, forceRefresh, ct);
            return;
        }

        // FAST PATH (outside the gate): a reusable cache hit is pure in-memory,
        // no navigation or discovery involved.
        if (!forceRefresh && TryServeCapabilitiesFromCache(scope, relevantCapabilities))
        {
            return;
        }

        // SERIALIZE: a cache-miss refresh holds the navigation gate for its whole
        // navigate→discover→classify sequence, since everything it touches is
        // shared per-host state.
        var navigationScope = await _gate.EnterNavigationAsync(ct);
        // The finally block releases the gate scope even when preparation, discovery or
        // cancellation throws; the null-conditional call tolerates a null scope.
        try
        {
            LogSession($"RefreshCapabilitiesCoreAsync start isTicketScope={isTicketScope} targetId={Describe(targetId)} forceRefresh={forceRefresh}");

            // The server id returned by preparation is not needed on this path; only the readiness
            // flag and error code are used.
            var (prepared, serverId, prepError) = await PrepareForPlayerAsync(targetId, ct);
            LogSession($"RefreshCapabilitiesCoreAsync prep ready={prepared} errorCode={Describe(prepError)}");
            // On a failed preparation all Last* diagnostics are reset to zero, so counts from an
            // earlier page are not reported. Each relevant capability becomes Unavailable with a
            // reason such as "target page not reachable (session_missing)". The cache is not
            // written on this path, so the next call tries again.
            if (!prepared)
            {
                LastPlayerPageLoaded = false;
                LastScriptsDiscovered = 0;
                LastScriptsScanned = 0;
                LastTotalDocumentScripts = 0;
                LastTotalPerformanceResources = 0;
                LastTotalCombinedUrls = 0;
                foreach (var (cap, name) in relevantCapabilities)
                {
                    _capabilities[cap] = AdminCapabilityState.Unavailable;
                    _capabilityReasons[cap] = $"target page not reachable ({prepError})";
                    LogSession($"Action: {name} Player page loaded: no Capability: Unavailable Reason: target page not reachable ({Describe(prepError!)})");
                }
                return;
            }

            LastPlayerPageLoaded = true;

            // Probes run only after the page is confirmed loaded, and before discovery reads its
            // scripts.
            await RunDiagnosticProbesAsync(ct);
            var (resolved, report) = await DiscoverAsync(ct);
            // A null report leaves every counter at zero instead of throwing.
            LastScriptsDiscovered = report?.UrlsScanned ?? 0;
            LastScriptsScanned = report?.ScriptsScanned ?? 0;
            LastTotalDocumentScripts = report?.TotalDocumentScripts ?? 0;
            LastTotalPerformanceResources = report?.TotalPerformanceResources ?? 0;
            LastTotalCombinedUrls = report?.TotalCombinedUrls ?? 0;
            var reasons = LogDiscoveryReport(report, resolved);

            // Only this run's states are collected here, and they are what gets written to the
            // cache.
            var freshStates = new Dictionary<AdminCapability, AdminCapabilityState>();
            foreach (var (cap, name) in relevantCapabilities)
            {
                // ClassifyCapability checks the report for null itself, so a null report gives
                // Unavailable for every capability that has no resolved hash.
                var state = ClassifyCapability(cap, name, resolved, report!);
                _capabilities[cap] = state;
                // A capability with no logged reason gets an empty string, so an older reason is
                // never left behind.
                _capabilityReasons[cap] = reasons.GetValueOrDefault(cap, "");
                freshStates[cap] = state;
            }

            // The cache is written only after a confirmed page load and a full classification
            // pass.
            RecordDiscoveryInCache(scope, relevantCapabilities, resolved, freshStates, reasons);
        }
        finally
        {
            navigationScope?.Dispose();
        }
    }

    /// <summary>Reuses cached entries for every relevant capability of this scope
    /// instead of running another full navigation/discovery. Returns false unless
    /// EVERY relevant capability has a cache entry younger than
    /// <see cref="CapabilityCacheTtl"/>; a missing or stale entry forces a real
    /// refresh.</summary>
    private bool TryServeCapabilitiesFromCache(
        string scope,
        IReadOnlyList<KeyValuePair<AdminCapability, string>> relevantCapabilities)
    {
        // An empty list counts as a hit, because there is nothing to refresh.
        if (relevantCapabilities.Count == 0)
        {
            return true;
        }

        // The time is read once, so every entry is aged against the same instant.
        var now = DateTimeOffset.UtcNow;
        // Hits are buffered, and the shared maps change only after every entry has passed. A
        // partial hit leaves _capabilities and _capabilityReasons as they were.
        var hits = new List<(AdminCapability Cap, CapabilityCacheEntry Entry)>();
        foreach (var (cap, _) in relevantCapabilities)
        {
            if (!_capabilityCache.TryGetValue(CapabilityCacheKey(scope, cap), out var entry))
            {
                return false;
            }

            // Entries older than the age window are never reused.
            if (now - entry.FetchedAt > CapabilityCacheTtl)
            {
                // The comparison is strict: an entry exactly CapabilityCacheTtl old is still
                // reused, and one a tick older is not.
                return false;
            }

            hits.Add((cap, entry));
        }

        foreach (var (cap, entry) in hits)
        {
            _capabilities[cap] = entry.State;
            _capabilityReasons[cap] = entry.Reason;
        }

        // Logs the capability names (the dictionary values), not the enum keys.
        LogSession($"TryServeCapabilitiesFromCache: scope={scope} HIT for [{string.Join(",", relevantCapabilities.Select(kv => kv.Value))}] — no navigation");
        return true;
    }

    /// <summary>Clears every cache whenever the expected AldaDex server id
    /// differs from the one the current cache was discovered against.</summary>
    private void MaybeInvalidateForServerChange()
    {
        var serverId = _getExpectedAldaDexServerId();

        // Only an id recorded by an earlier call can trigger invalidation. The first call, with no
        // recorded id, just stores the current one. The comparison is ordinal, so "a" to "A"
        // counts as a change, and so does a change to null.
        if (_capabilityCacheServerId is not null && _capabilityCacheServerId != serverId)
        {
            InvalidateAllCaches($"expected server id changed ({_capabilityCacheServerId} -> {Describe(serverId)})");
        }

        // The id is stored unconditionally, so the next call compares against the current server.
        _capabilityCacheServerId = serverId;
    }

    /// <summary>Verified when the hash resolved; Broken when the action name was
    /// seen in a script but no hash resolved; otherwise Unavailable.</summary>
    private static AdminCapabilityState ClassifyCapability(
        AdminCapability capability,
        string name,
        IReadOnlyDictionary<AdminCapability, string> resolved,
        DiscoveryReport report)
    {
        // A resolved hash means Verified regardless of what the report says.
        if (resolved.ContainsKey(capability))
        {
            return AdminCapabilityState.Verified;
        }

        // A null report, or an action missing from PerAction, makes nameFound false, which gives
        // Unavailable rather than Broken.
        var nameFound = report is not null
                        && report.PerAction.TryGetValue(name, out var perAction)
                        && perAction.NameFoundInAnyScript;
        return nameFound ? AdminCapabilityState.Broken : AdminCapabilityState.Unavailable;
    }

    /// <summary>
    /// Validation failure inside TryBuildPlayerStatsArgs becomes "validation_failed". The audit
    /// lists edit.ChangedFields and carries growth details only when the edit sets a growth
    /// percent.
    /// </summary>
    public Task<AdminActionResult> SetPlayerStatsAsync(
        string steamId, PlayerStatsEdit edit, string reason, double? previousGrowthPercent = null, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.SetPlayerStats,
            steamId,
            serverId => AldaDexAdminArgs.TryBuildPlayerStatsArgs(serverId, steamId, edit, reason, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            edit.ChangedFields,
            reason,
            null,
            ct,
            PlayerStatsAuditDetails(edit, previousGrowthPercent));
    }

    /// <summary>
    /// Only the nutrients actually supplied appear in the audit's changed fields; for example,
    /// carb=10 and lipid=null give ["carb"].
    /// </summary>
    public Task<AdminActionResult> SetNutritionAsync(
        string steamId, double? carb, double? protein, double? lipid, string reason, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.SetNutrition,
            steamId,
            serverId => AldaDexAdminArgs.TryBuildNutritionArgs(serverId, steamId, carb, protein, lipid, reason, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            ChangedFieldsFor(carb, protein, lipid),
            reason,
            null,
            ct);
    }

    /// <summary>
    /// No local validation is done; whatever BuildStaminaArgs returns is dispatched, and both
    /// fields are always listed as changed.
    /// </summary>
    public Task<AdminActionResult> SetStaminaAsync(
        string steamId, double stamina, double maxStamina, string reason, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.SetStamina,
            steamId,
            serverId => (AldaDexAdminArgs.BuildStaminaArgs(serverId, steamId, stamina, maxStamina, reason), null),
            new[] { "stamina", "maxStamina" },
            reason,
            null,
            ct);
    }

    /// <summary>
    /// No reason is sent for this action. The audit details always record the new value, and record
    /// the old one only when the caller knows it.
    /// </summary>
    public Task<AdminActionResult> SetPrimeEligibleAsync(
        string steamId, bool eligible, bool? previousEligible = null, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.SetPrimeEligible,
            steamId,
            serverId => (AldaDexAdminArgs.BuildPrimeEligibleArgs(serverId, steamId, eligible), null),
            new[] { "primeEligible" },
            null,
            null,
            ct,
            PrimeAuditDetails(eligible, previousEligible));
    }

    /// <summary>
    /// Returns null when the edit has no growth percent, so the audit gets no details. Values use
    /// "0.#" invariant formatting: 42.36 becomes "42.4" and 50 becomes "50". A non-finite previous
    /// value such as NaN is left out; the new value is not checked for finiteness.
    /// </summary>
    internal static IReadOnlyDictionary<string, string>? PlayerStatsAuditDetails(PlayerStatsEdit edit, double? previousGrowthPercent)
    {
        if (edit.GrowthPercent is not { } growthPercent)
        {
            return null;
        }

        var details = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["growthPercent.new"] = growthPercent.ToString("0.#", CultureInfo.InvariantCulture),
        };
        if (previousGrowthPercent is { } previous && double.IsFinite(previous))
        {
            details["growthPercent.old"] = previous.ToString("0.#", CultureInfo.InvariantCulture);
        }

        return details;
    }

    /// <summary>
    /// Booleans are written as lowercase "true"/"false" strings under ordinal keys.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> PrimeAuditDetails(bool eligible, bool? previousEligible)
    {
        var details = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["primeEligible.new"] = eligible ? "true" : "false",
        };
        if (previousEligible is { } previous)
        {
            details["primeEligible.old"] = previous ? "true" : "false";
        }

        return details;
    }

    /// <summary>
    /// Validation short-circuits in order: an empty mutation catalog fails first, then group
    /// validity, then argument building. Any of these failing gives "validation_failed" before
    /// authorization or navigation.
    /// </summary>
    public Task<AdminActionResult> SetLiveMutationsAsync(
        string steamId,
        IReadOnlyList<string> active,
        IReadOnlyList<string> parent,
        IReadOnlyList<string> elderA,
        IReadOnlyList<string> elderB,
        string reason,
        CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.SetLiveMutations,
            steamId,
            serverId => ValidMutationCatalog.Count > 0
                        && AldaDexMutationCatalog.AreValidGroups(ValidMutationCatalog, new[] { active, parent, elderA, elderB })
                        && AldaDexAdminArgs.TryBuildLiveMutationsArgs(serverId, steamId, active, parent, elderA, elderB, reason, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "active", "parent", "elderA", "elderB" },
            reason,
            null,
            ct);
    }

    /// <summary>
    /// When the player is not online, the guard code "online_required" makes ExecuteAsync fail and
    /// audit before it checks the server id or builds arguments.
    /// </summary>
    public Task<AdminActionResult> KickPlayerAsync(string steamId, bool online, string reason, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.KickPlayer,
            steamId,
            serverId => (AldaDexAdminArgs.BuildKickArgs(serverId, steamId, reason), null),
            new[] { "kick" },
            reason,
            online ? null : "online_required",
            ct);
    }

    /// <summary>
    /// Unlike kick and teleport, slay has no online guard.
    /// </summary>
    public Task<AdminActionResult> SlayPlayerAsync(string steamId, string reason, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.SlayPlayer,
            steamId,
            serverId => (AldaDexAdminArgs.BuildSlayArgs(serverId, steamId, reason), null),
            new[] { "slay" },
            reason,
            null,
            ct);
    }

    /// <summary>
    /// Teleport combines the online guard with mode validation in TryBuildAdminTeleportArgs. Its
    /// audit details record the mode even when the action fails early.
    /// </summary>
    public Task<AdminActionResult> AdminTeleportAsync(string steamId, AdminTeleportMode mode, bool online, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.AdminTeleport,
            steamId,
            serverId => AldaDexAdminArgs.TryBuildAdminTeleportArgs(serverId, steamId, mode, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "teleport" },
            null,
            online ? null : "online_required",
            ct,
            AdminTeleportAuditDetails(mode));
    }

    /// <summary>
    /// A mode with no wire value is audited as "invalid" rather than dropped, so the audit entry
    /// always has a mode key.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> AdminTeleportAuditDetails(AdminTeleportMode mode)
    {
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["mode"] = AdminTeleportModes.WireValue(mode) ?? "invalid",
        };
    }

    /// <summary>
    /// The delta is passed through unchecked; zero or negative amounts are not rejected here.
    /// </summary>
    public Task<AdminActionResult> AdjustBalanceAsync(string steamId, int amountDelta, string reason, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.AdjustBalance,
            steamId,
            serverId => (AldaDexAdminArgs.BuildAdjustBalanceArgs(serverId, steamId, amountDelta, reason), null),
            new[] { "balance" },
            reason,
            null,
            ct);
    }

    /// <summary>
    /// A null, empty or whitespace message fails as "validation_failed". Otherwise it is trimmed
    /// before building; the audit lists only the field name, not the text.
    /// </summary>
    public Task<AdminActionResult> SendDirectMessageAsync(string steamId, string message, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.SendDirectMessage,
            steamId,
            serverId => string.IsNullOrWhiteSpace(message)
                ? (null, "validation_failed")
                : (AldaDexAdminArgs.BuildSendDirectMessageArgs(serverId, steamId, message.Trim()), null),
            new[] { "message" },
            null,
            null,
            ct);
    }

    /// <summary>
    /// The warning args include the first element of the admin identity tuple, read at build time.
    /// The same whitespace rule and trimming apply as for direct messages.
    /// </summary>
    public Task<AdminActionResult> WarnPlayerAsync(string steamId, string message, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.WarnPlayer,
            steamId,
            serverId => string.IsNullOrWhiteSpace(message)
                ? (null, "validation_failed")
                : (AldaDexAdminArgs.BuildWarnPlayerArgs(serverId, steamId, _getAdminIdentity().Item1, message.Trim()), null),
            new[] { "warning" },
            null,
            null,
            ct);
    }

    /// <summary>
    /// The warning id is trimmed, and a blank one fails before any navigation.
    /// </summary>
    public Task<AdminActionResult> RevokeWarningAsync(string steamId, string warningId, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.RevokeWarning,
            steamId,
            serverId => string.IsNullOrWhiteSpace(warningId)
                ? (null, "validation_failed")
                : (AldaDexAdminArgs.BuildRevokeWarningArgs(serverId, steamId, warningId.Trim()), null),
            new[] { "warningId" },
            null,
            null,
            ct);
    }

    /// <summary>
    /// A null hours value is passed through unchanged to BuildBanPlayerArgs.
    /// </summary>
    public Task<AdminActionResult> BanPlayerAsync(string steamId, string playerName, string reason, int? hours, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.BanPlayer,
            steamId,
            serverId => (AldaDexAdminArgs.BuildBanPlayerArgs(serverId, steamId, playerName, reason, hours), null),
            new[] { "ban" },
            reason,
            null,
            ct);
    }

    /// <summary>
    /// The garage dino request carries species, growth, gender, four mutation groups and elderType.
    /// The audit lists all eight as changed fields.
    /// </summary>
    public Task<AdminActionResult> AddPlayerGarageDinoAsync(
        string steamId,
        string species,
        double growthPercent,
        string gender,
        IReadOnlyList<string> active,
        IReadOnlyList<string> parent,
        IReadOnlyList<string> elderA,
        IReadOnlyList<string> elderB,
        string elderType,
        string reason,
        CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.AddPlayerGarageDino,
            steamId,
            serverId =>
            {
                // Growth is converted to a fraction first; a value the converter rejects fails
                // before the catalogs are consulted.
                if (!AldaDexAdminArgs.TryConvertGrowthPercentToFraction(growthPercent, out var growthFraction))
                {
                    return (null, "validation_failed");
                }

                // An empty species or mutation catalog fails validation outright, so nothing is
                // sent before the catalogs are loaded.
                if (ValidSpeciesCatalog.Count == 0
                    || !ValidSpeciesCatalog.Contains(species)
                    || ValidMutationCatalog.Count == 0
                    || !AldaDexMutationCatalog.AreValidGroups(ValidMutationCatalog, new[] { active, parent, elderA, elderB }))
                {
                    return (null, "validation_failed");
                }

                return AldaDexAdminArgs.TryBuildAddGarageDinoArgs(
                        serverId, steamId, species, growthFraction, gender, active, parent, elderA, elderB, elderType, reason, out var args)
                    ? (args, null)
                    : (null, "validation_failed");
            },
            new[] { "species", "growth", "gender", "active", "parent", "elderA", "elderB", "elderType" },
            reason,
            null,
            ct);
    }

    /// <summary>
    /// dinoId is not validated here, and it is embedded in the audit label, e.g. "deleted:42".
    /// </summary>
    public Task<AdminActionResult> DeletePlayerGarageDinoAsync(string steamId, string dinoId, string? reason, CancellationToken ct = default)
    {
        return ExecuteAsync(
            AdminCapability.DeletePlayerGarageDino,
            steamId,
            serverId => (AldaDexAdminArgs.BuildDeletePlayerGarageDinoArgs(serverId, steamId, dinoId, reason), null),
            new[] { "deleted:" + dinoId },
            reason,
            null,
            ct);
    }

    /// <summary>
    /// A null status is treated as an empty string and trimmed before TryBuildTicketStatusArgs
    /// validates it.
    /// </summary>
    public Task<AdminActionResult> SetTicketStatusAsync(TicketTarget ticket, string status, CancellationToken ct = default)
    {
        return ExecuteTicketAsync(
            AdminCapability.SetTicketStatus,
            ticket,
            serverId =>
            {
                if (!AldaDexAdminServerArgs.TryBuildTicketStatusArgs(serverId, ticket.TicketId, (status ?? "").Trim(), out var args))
                {
                    return (null, "validation_failed");
                }

                return (args, null);
            },
            new[] { "status" },
            ct,
            null);
    }

    /// <summary>
    /// Staff replies take the multipart path, not ExecuteTicketAsync, so no capability,
    /// changed-field list or guard is passed from here.
    /// </summary>
    public Task<AdminActionResult> StaffReplyAsync(TicketTarget ticket, string body, bool isInternal, CancellationToken ct = default)
    {
        return ExecuteTicketMultipartAsync(ticket, body, isInternal, ct);
    }

    public Task<AdminActionResult> SetTicketPriorityAsync(TicketTarget ticket, string priority, CancellationToken ct = default)
    {
        return ExecuteTicketAsync(
            AdminCapability.SetTicketPriority,
            ticket,
            serverId => AldaDexAdminServerArgs.TryBuildTicketPriorityArgs(serverId, ticket.TicketId, priority, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "priority" },
            ct,
            null);
    }

    /// <summary>
    /// Escalation needs only the ticket id; it is audited as a status change to "escalated".
    /// </summary>
    public Task<AdminActionResult> EscalateTicketAsync(TicketTarget ticket, CancellationToken ct = default)
    {
        return ExecuteTicketAsync(
            AdminCapability.EscalateTicket,
            ticket,
            serverId => AldaDexAdminServerArgs.TryBuildEscalateTicketArgs(serverId, ticket.TicketId, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "status:escalated" },
            ct,
            null);
    }

    /// <summary>
    /// Add and remove build identical arguments with TryBuildTicketAssigneeArgs; only the
    /// capability and the "assignee+:" / "assignee-:" audit label differ.
    /// </summary>
    public Task<AdminActionResult> AddTicketAssigneeAsync(TicketTarget ticket, string staffUserId, CancellationToken ct = default)
    {
        return ExecuteTicketAsync(
            AdminCapability.AddTicketAssignee,
            ticket,
            serverId => AldaDexAdminServerArgs.TryBuildTicketAssigneeArgs(serverId, ticket.TicketId, staffUserId, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "assignee+:" + staffUserId },
            ct,
            null);
    }

    public Task<AdminActionResult> RemoveTicketAssigneeAsync(TicketTarget ticket, string staffUserId, CancellationToken ct = default)
    {
        return ExecuteTicketAsync(
            AdminCapability.RemoveTicketAssignee,
            ticket,
            serverId => AldaDexAdminServerArgs.TryBuildTicketAssigneeArgs(serverId, ticket.TicketId, staffUserId, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "assignee-:" + staffUserId },
            ct,
            null);
    }

    /// <summary>
    /// A session that does not own the AldaDex account gets the guard code "permission_denied" and
    /// fails before dispatch.
    /// </summary>
    public Task<AdminActionResult> HideTicketMessageAsync(
        TicketTarget ticket, string messageId, bool aldaDexSessionIsOwner, CancellationToken ct = default)
    {
        return ExecuteTicketAsync(
            AdminCapability.HideTicketMessage,
            ticket,
            serverId => AldaDexAdminServerArgs.TryBuildHideTicketMessageArgs(serverId, ticket.TicketId, messageId, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "hidden:" + messageId },
            ct,
            aldaDexSessionIsOwner ? null : "permission_denied");
    }

    /// <summary>
    /// Fields are listed in carb, protein, lipid order; if all three are null the list is empty.
    /// </summary>
    private static IReadOnlyList<string> ChangedFieldsFor(double? carb, double? protein, double? lipid)
    {
        var fields = new List<string>(3);
        if (carb.HasValue)
        {
            fields.Add("carb");
        }

        if (protein.HasValue)
        {
            fields.Add("protein");
        }

        if (lipid.HasValue)
        {
            fields.Add("lipid");
        }

        return fields;
    }

    /// <summary>Navigates the WebView to the player's staff page and confirms it
    /// landed there. A navigation that does not land on the target is treated as
    /// session loss.</summary>
    private async Task<(bool Ready, string? ServerId, string? ErrorCode)> PrepareForPlayerAsync(
        string? steamId, CancellationToken ct)
    {
        var serverId = _getExpectedAldaDexServerId();
        // A blank server id is reported as a context mismatch before the steam id is checked.
        if (string.IsNullOrWhiteSpace(serverId))
        {
            LogSession("PrepareForPlayerAsync: expectedServerId missing");
            return (false, null, "server_context_mismatch");
        }

        if (string.IsNullOrWhiteSpace(steamId))
        {
            LogSession("PrepareForPlayerAsync: steamId missing");
            return (false, null, "target_invalid");
        }

        // A URL the builder cannot produce is reported the same way as a blank steam id.
        var targetUrl = _buildPlayerUrl(serverId, steamId);
        if (targetUrl is null)
        {
            LogSession("PrepareForPlayerAsync: buildPlayerUrl returned null for serverId=" + serverId + " steamId=" + steamId);
            return (false, null, "target_invalid");
        }

        // A WebView that is not ready is reported as session_missing, but caches are kept and the
        // session is not marked lost.
        var webViewReady = await _ensureWebViewReady(ct);
        LogSession($"PrepareForPlayerAsync: webViewReady={webViewReady} targetUrl={targetUrl}");
        if (!webViewReady)
        {
            return (false, null, "session_missing");
        }

        // The landed URL is read even when navigation reports failure. Either failure invalidates
        // every cache and marks the session lost, so later calls do not reuse hashes discovered
        // under the old session.
        var navOk = await _navigate(targetUrl, ct);
        var landed = _getCurrentSource();
        var matchesTarget = _urlMatchesPlayerPage(landed, targetUrl);
        LogSession($"PrepareForPlayerAsync: navOk={navOk} landed={Describe(landed)} matchesTarget={matchesTarget}");
        if (!navOk || !matchesTarget)
        {
            InvalidateAllCaches("Prepare*Async: navigation did not land on target (likely redirected to login)");
            MarkSessionLost();
            return (false, null, "session_missing");
        }

        // The server id is returned only on success; every failure returns null.
        return (true, serverId, null);
    }

    /// <summary>Validates, authorizes, navigates to the player page, rediscovers
    /// the action's hash and dispatches it; every outcome is audited.</summary>
    private async Task<AdminActionResult> ExecuteAsync(
        AdminCapability capability,
        string steamId,
        Func<string, (object[]? Args, string? ErrorCode)> buildArgs,
        IReadOnlyList<string> changedFields,
        string? reason,
        string? guardErrorCode,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? auditDetails = null)
    {
        // The correlation id (32 hex digits, no hyphens) is created first so that every early
        // failure is audited with it.
        var correlationId = Guid.NewGuid().ToString("N");
        // Checks run from cheapest to most costly: guard code, server id, steam id, argument
        // building, authorization. Each failure is audited, and none of them enters the navigation
        // gate.
        if (guardErrorCode is not null)
        {
            return FailAndAudit(capability, steamId, changedFields, reason, correlationId, guardErrorCode, auditDetails);
        }

        var serverId = _getExpectedAldaDexServerId();
        if (string.IsNullOrWhiteSpace(serverId))
        {
            return FailAndAudit(capability, steamId, changedFields, reason, correlationId, "server_context_mismatch", auditDetails);
        }

        if (string.IsNullOrWhiteSpace(steamId))
        {
            return FailAndAudit(capability, steamId, changedFields, reason, correlationId, "target_invalid", auditDetails);
        }

        var (args, buildError) = buildArgs(serverId);
        if (buildError is not null)
        {
            return FailAndAudit(capability, steamId, changedFields, reason, correlationId, buildError, auditDetails);
        }

        // Authorization happens before the gate is taken, so a denied request never blocks other
        // browser work.
        var authError = await AuthorizeAsync(capability, ct);
        if (authError is not null)
        {
            return FailAndAudit(capability, steamId, changedFields, reason, correlationId, authError, auditDetails);
        }

        // The gate is held across prepare, discover, dispatch and audit, so no other navigation
        // can move the WebView between discovery and dispatch.
        var navigationScope = await _gate.EnterNavigationAsync(ct);
        try
        {
            var (prepared, _, prepError) = await PrepareForPlayerAsync(steamId, ct);
            if (!prepared)
            {
                return FailAndAudit(capability, steamId, changedFields, reason, correlationId, prepError!, auditDetails);
            }

            var (resolved, report) = await DiscoverAsync(ct);
            var reasons = LogDiscoveryReport(report, resolved);
            // The capability state is refreshed from this discovery before dispatch, so the map
            // reflects the page even when the action later fails.
            _capabilities[capability] = ClassifyCapability(capability, AdminCapabilityNames.ActionNames[capability], resolved, report!);
            _capabilityReasons[capability] = reasons.GetValueOrDefault(capability, "");
            // Hashes are rediscovered on every call; a capability that does not resolve now fails
            // as capability_unavailable, even if it was Verified before.
            if (!resolved.TryGetValue(capability, out var hash))
            {
                return FailAndAudit(capability, steamId, changedFields, reason, correlationId, "capability_unavailable", auditDetails);
            }

            var rawResult = await ExecuteHashAsync(AdminCapabilityNames.ActionNames[capability], hash, args!, ct, null);
            // The raw result passes through NormalizePermissionRejection before it is inspected or
            // audited.
            var result = NormalizePermissionRejection(capability, rawResult);
            // An "unexpected_response" failure marks the capability Broken in the in-memory map
            // only; the cache is not touched here.
            if (!result.Success && result.ErrorCode == "unexpected_response")
            {
                _capabilities[capability] = AdminCapabilityState.Broken;
            }

            WriteAudit(capability, steamId, changedFields, reason, result.Success, result.ErrorCode, correlationId, auditDetails);
            return result;
        }
        finally
        {
            navigationScope?.Dispose();
        }
    }

    /// <summary>
    /// Every failure produced here is audited with success=false and the same error code that is
    /// returned to the caller.
    /// </summary>
    private AdminActionResult FailAndAudit(
        AdminCapability capability,
        string steamId,
        IReadOnlyList<string> changedFields,
        string? reason,
        string correlationId,
        string errorCode,
        IReadOnlyDictionary<string, string>? details = null)
    {
        var result = AdminActionResult.Failed(errorCode);
        WriteAudit(capability, steamId, changedFields, reason, false, errorCode, correlationId, details);
        return result;
    }
}
