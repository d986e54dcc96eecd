/*
 * Runs the server-page admin actions of the session host. Each setter turns caller input into an
 * argument array for one AdminCapability and passes it to ExecuteServerAsyncCore, together with
 * the changed field names and a target label. Simple actions build their arguments straight from
 * the parameters through ExecuteServerAsync. Edit actions take the state the user was shown,
 * re-read the page inside the core's callback, and merge three values: shown, edited and fresh.
 * They then build arguments from that merge plus fresh server data, and DiffFields compares shown
 * and edited values as JSON to find the changed fields. The read methods fetch a named page with
 * an optional query string and a parser; the population read also raises PopulationStateRead, and
 * the player read hands its state to AcceptCatalogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed partial class AldaDexAdminSessionHost
{
    /// <summary>
    /// Fits a synchronous argument builder to the async callback that ExecuteServerAsyncCore
    /// expects, by wrapping the builder's result in a completed task and ignoring the token. The
    /// builder still gets the server id from the core and returns either arguments or an error
    /// string. Actions that need no fresh read before building go through here.
    /// </summary>
    private Task<AdminActionResult> ExecuteServerAsync(
        AdminCapability capability,
        Func<string, (object[]? args, string? error)> buildArgs,
        IReadOnlyList<string> changedFields,
        CancellationToken ct,
        string targetLabel = "server")
    {
        return ExecuteServerAsyncCore(
            capability,
            (serverId, _) => Task.FromResult(buildArgs(serverId)),
            changedFields,
            ct,
            targetLabel);
    }

    /// <summary>
    /// No fresh read or merge happens here, unlike ApplyWeatherCycleToggleAsync, so the caller's
    /// steps are sent as given. If TryBuildSetWeatherCycleConfigArgs rejects the input, the builder
    /// yields "validation_failed" and no arguments.
    /// </summary>
    public Task<AdminActionResult> SetWeatherCycleConfigAsync(
        bool enabled,
        bool loop,
        IReadOnlyList<WeatherStep> steps,
        CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.SetWeatherCycleConfig,
            serverId => AldaDexAdminArgs.TryBuildSetWeatherCycleConfigArgs(serverId, enabled, loop, steps, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "enabled", "loop", "steps" },
            ct);
    }

    public Task<AdminActionResult> JumpToWeatherAsync(
        string preset,
        int transitionSeconds,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace preset is refused before any arguments are built.
        // transitionSeconds is not checked at this level, and only "preset" is reported as
        // changed.
        return ExecuteServerAsync(
            AdminCapability.JumpToWeather,
            serverId => string.IsNullOrWhiteSpace(preset)
                ? (null, "validation_failed")
                : (AldaDexAdminArgs.BuildJumpToWeatherArgs(serverId, preset, transitionSeconds), null),
            new[] { "preset" },
            ct);
    }

    /// <summary>
    /// This action has no validation path: the builder always returns arguments with a null error,
    /// and any range check on value is left to BuildSetNightBrightnessArgs.
    /// </summary>
    public Task<AdminActionResult> SetNightBrightnessAsync(
        bool enabled,
        double value,
        CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.SetNightBrightness,
            serverId => (AldaDexAdminArgs.BuildSetNightBrightnessArgs(serverId, enabled, value), null),
            new[] { "enabled", "value" },
            ct);
    }

    /// <summary>
    /// Here nodeId comes from the caller, while ApplyGroupLimitsEditAsync takes it from a fresh
    /// read. Both enabled and rules are always reported as changed, whatever the caller actually
    /// altered.
    /// </summary>
    public Task<AdminActionResult> SetGroupLimitsAsync(
        bool enabled,
        IReadOnlyDictionary<string, GroupLimitsSpeciesRule> rules,
        string? nodeId,
        CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.SetGroupLimits,
            serverId => AldaDexAdminArgs.TryBuildSetGroupLimitsArgs(serverId, enabled, rules, nodeId, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "enabled", "rules" },
            ct);
    }

    /// <summary>
    /// Changes the cycle's enabled and loop flags while keeping changes made on the server in the
    /// meantime. displayed is what the user saw. The steps sent are always the freshly read ones,
    /// so the user's possibly stale copy of the steps is never written back.
    /// </summary>
    public Task<AdminActionResult> ApplyWeatherCycleToggleAsync(
        WeatherPageState? displayed,
        bool enabled,
        bool loop,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetWeatherCycleConfig,
            async (serverId, token) =>
            {
                // Without the displayed state there is no baseline for telling which flags the
                // user changed, so the callback stops with MissingRead before building anything.
                if (displayed is null)
                {
                    return MissingRead;
                }
                // The re-read runs inside the callback so the merge uses the server's current
                // values. Its read error is discarded, and a null fresh state is handled the same
                // way as a missing baseline.
                var (freshWeather, _) = await ReadWeatherPageStateAsync(token);
                if (freshWeather is null)
                {
                    return MissingRead;
                }

                // A flag the user left as displayed takes the fresh server value; a flag the user
                // changed wins. Example: displayed CycleEnabled true, enabled true, fresh false
                // gives false; displayed Loop false, loop true, fresh false gives true.
                var mergedEnabled = enabled == displayed.CycleEnabled ? freshWeather.CycleEnabled : enabled;
                var mergedLoop = loop == displayed.Loop ? freshWeather.Loop : loop;

                object[]? args;
                // C# evaluates arguments left to right, so TryBuildSetWeatherCycleConfigArgs runs
                // and assigns args through its out parameter before args is read as Built's second
                // argument.
                return Built(AldaDexAdminArgs.TryBuildSetWeatherCycleConfigArgs(
                    serverId, mergedEnabled, mergedLoop, freshWeather.Steps, out args), args);
            },
            new[] { "enabled", "loop" },
            ct);
    }

    /// <summary>
    /// Applies the same read-merge-build pattern to group limits: Merge receives shown, edited and
    /// fresh values in that order, and the node id comes from the fresh read. The changed-field
    /// list is worked out at call time from displayed against the user's values. When displayed is
    /// null, that comparison is made against enabled false and an empty rule set, and the callback
    /// then stops with MissingRead.
    /// </summary>
    public Task<AdminActionResult> ApplyGroupLimitsEditAsync(
        GroupLimitsPageState? displayed,
        bool enabled,
        IReadOnlyDictionary<string, GroupLimitsSpeciesRule> rules,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetGroupLimits,
            async (serverId, token) =>
            {
                if (displayed is null)
                {
                    return MissingRead;
                }
                var (fresh, _) = await ReadGroupLimitsPageStateAsync(token);
                if (fresh is null)
                {
                    return MissingRead;
                }

                // All three values are wrapped in the same GroupLimitsEdit shape, so a single
                // Merge call covers both enabled and rules.
                var merged = AldaDexAdminStateMerge.Merge(
                    new GroupLimitsEdit(displayed.Enabled, displayed.Rules),
                    new GroupLimitsEdit(enabled, rules),
                    new GroupLimitsEdit(fresh.Enabled, fresh.Rules));

                object[]? args;
                return Built(AldaDexAdminArgs.TryBuildSetGroupLimitsArgs(
                    serverId, merged.Enabled, merged.Rules, fresh.NodeId, out args), args);
            },
            DiffFields(
                new GroupLimitsEdit(displayed?.Enabled ?? false, displayed?.Rules ?? new Dictionary<string, GroupLimitsSpeciesRule>()),
                new GroupLimitsEdit(enabled, rules)),
            ct);
    }

    internal static IReadOnlyList<string> DiffFields<T>(T before, T after)
    {
        // null before = nothing read for this field, so reporting every key is the
        // honest answer; diffing against a default-constructed T would not be, since
        // reference-typed defaults serialize as null and their real values would look
        // unchanged.
        JsonObject? beforeObj = before is null ? null : JsonSerializer.SerializeToNode(before) as JsonObject;
        JsonObject? afterObj = JsonSerializer.SerializeToNode(after) as JsonObject;
        // If after does not serialize to a JSON object (null, a primitive or an array), there are
        // no keys to report and the result is an empty list.
        if (afterObj is null)
        {
            return Array.Empty<string>();
        }
        // Only the keys of the after object are walked, so a property present only in before is
        // never reported. Keys are property names as the default serializer options write them.
        // Example: before {Enabled:false, Rules:{}} and after {Enabled:true, Rules:{}} gives
        // [Enabled].
        return afterObj
            .Where(kv => beforeObj is null || !JsonNode.DeepEquals(beforeObj[kv.Key], kv.Value))
            .Select(kv => kv.Key)
            .ToList();
    }

    /// <summary>
    /// Turns a TryBuild outcome into the callback's tuple: success carries the arguments with a
    /// null error, and failure drops them and reports "validation_failed".
    /// </summary>
    private static (object[]? Args, string? Error) Built(bool ok, object[]? args)
    {
        if (!ok)
        {
            return (null, "validation_failed");
        }
        return (args, null);
    }

    /// <summary>
    /// This overload treats a null array as failure and any non-null array as success.
    /// </summary>
    private static (object[]? Args, string? Error) Built(object[]? args) => Built(args is not null, args);

    /// <summary>
    /// read is the page state the user saw, and its Config serves both as the merge baseline and as
    /// the changed-field baseline. The builder gets the fresh read's Raw page next to the merged
    /// config, so it works from the server's current data rather than the shown copy.
    /// </summary>
    public Task<AdminActionResult> SetDayCycleConfigAsync(
        DayCyclePageState? read,
        DayCycleConfig edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetDayCycleConfig,
            async (serverId, token) =>
            {
                if (read is null)
                {
                    return MissingRead;
                }
                var (fresh, _) = await ReadDayCyclePageStateAsync(token);
                if (fresh is null)
                {
                    return MissingRead;
                }
                var merged = AldaDexAdminStateMerge.Merge(read.Config, edited, fresh.Config);
                object[]? built;
                return Built(AldaDexAdminServerArgs.TryBuildDayCycleArgs(
                    serverId, fresh.Raw, merged, out built), built);
            },
            DiffFields(read?.Config, edited),
            ct);
    }

    /// <summary>
    /// Population edit: the species list and node id passed to the builder come from the fresh
    /// read, not from read.
    /// </summary>
    public Task<AdminActionResult> SetPopulationConfigAsync(
        PopulationPageState? read,
        PopulationConfig edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetPopulationConfig,
            async (serverId, token) =>
            {
                if (read is null)
                {
                    return MissingRead;
                }
                // This re-read goes through ReadPopulationPageStateAsync, so when it succeeds it
                // also raises PopulationStateRead before the merge runs; the same holds for the
                // restore-block and board edits.
                var (fresh, _) = await ReadPopulationPageStateAsync(token);
                if (fresh is null)
                {
                    return MissingRead;
                }
                var merged = AldaDexAdminStateMerge.Merge(read.Config, edited, fresh.Config);
                object[]? built;
                return Built(AldaDexAdminServerArgs.TryBuildPopulationConfigArgs(
                    serverId, fresh.Species, merged, fresh.NodeId, out built), built);
            },
            DiffFields(read?.Config, edited),
            ct);
    }

    /// <summary>
    /// Merges only the restore-block part of the population page, and needs that part on both the
    /// shown state and the fresh state.
    /// </summary>
    public Task<AdminActionResult> SetPopulationRestoreBlockAsync(
        PopulationPageState? read,
        PopulationRestoreBlock edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetPopulationRestoreBlock,
            async (serverId, token) =>
            {
                // A page read that has no restore block counts as missing here, because the merge
                // needs all three values.
                if (read?.RestoreBlock is null)
                {
                    return MissingRead;
                }
                var (fresh, _) = await ReadPopulationPageStateAsync(token);
                if (fresh?.RestoreBlock is null)
                {
                    return MissingRead;
                }
                var merged = AldaDexAdminStateMerge.Merge(read.RestoreBlock, edited, fresh.RestoreBlock);
                object[]? built;
                return Built(AldaDexAdminServerArgs.TryBuildPopulationRestoreBlockArgs(
                    serverId, merged, out built), built);
            },
            DiffFields(read?.RestoreBlock, edited),
            ct);
    }

    /// <summary>
    /// Merges only the board part of the population page, and needs that part on both the shown
    /// state and the fresh state.
    /// </summary>
    public Task<AdminActionResult> SetPopulationBoardAsync(
        PopulationPageState? read,
        PopulationBoard edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetPopulationBoard,
            async (serverId, token) =>
            {
                if (read?.Board is null)
                {
                    return MissingRead;
                }
                var (fresh, _) = await ReadPopulationPageStateAsync(token);
                if (fresh?.Board is null)
                {
                    return MissingRead;
                }
                var board = AldaDexAdminStateMerge.Merge(read.Board, edited, fresh.Board);
                // Board edits have no validation step: BuildPopulationBoardArgs returns arguments
                // directly and the error is always null.
                return (AldaDexAdminServerArgs.BuildPopulationBoardArgs(serverId, board), null);
            },
            DiffFields(read?.Board, edited),
            ct);
    }

    /// <summary>
    /// Mixpack edit: the species list and node id for the builder come from the fresh read.
    /// </summary>
    public Task<AdminActionResult> SetMixpackConfigAsync(
        MixpackPageState? read,
        MixpackConfig edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetMixpackConfig,
            async (serverId, token) =>
            {
                if (read is null)
                {
                    return MissingRead;
                }
                var (fresh, _) = await ReadMixpackPageStateAsync(token);
                if (fresh is null)
                {
                    return MissingRead;
                }
                var merged = AldaDexAdminStateMerge.Merge(read.Config, edited, fresh.Config);
                object[]? built;
                return Built(AldaDexAdminServerArgs.TryBuildMixpackConfigArgs(
                    serverId, fresh.Species, merged, fresh.NodeId, out built), built);
            },
            DiffFields(read?.Config, edited),
            ct);
    }

    /// <summary>
    /// Mixpack-rules edit: the fresh read supplies both the Raw page and the node id that the
    /// builder combines with the merged rules.
    /// </summary>
    public Task<AdminActionResult> SetMixpackRulesAsync(
        MixpackRulesPageState? read,
        MixpackRulesConfig edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetMixpackRules,
            async (serverId, token) =>
            {
                if (read is null)
                {
                    return MissingRead;
                }
                var (fresh, _) = await ReadMixpackRulesPageStateAsync(token);
                if (fresh is null)
                {
                    return MissingRead;
                }
                var merged = AldaDexAdminStateMerge.Merge(read.Config, edited, fresh.Config);
                object[]? built;
                return Built(AldaDexAdminServerArgs.TryBuildMixpackRulesArgs(
                    serverId, fresh.Raw, merged, fresh.NodeId, out built), built);
            },
            DiffFields(read?.Config, edited),
            ct);
    }

    /// <summary>
    /// Every draft field is reported as changed, and the target label marks a new announcement
    /// because there is no id yet.
    /// </summary>
    public Task<AdminActionResult> CreateAnnouncementAsync(AnnouncementDraft draft, CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.CreateAnnouncement,
            serverId => AldaDexAdminServerArgs.TryBuildCreateAnnouncementArgs(serverId, draft, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "title", "message", "intervalSec", "durationSec", "enabled" },
            ct,
            "announcement:new");
    }

    /// <summary>
    /// read must be non-null, because its fields are copied into an AnnouncementDraft when the
    /// changed-field list is built, before any server work. That way only the fields the user
    /// altered are reported. No fresh read or merge happens; read.Id selects the announcement and
    /// also forms the target label.
    /// </summary>
    public Task<AdminActionResult> UpdateAnnouncementAsync(
        Announcement read,
        AnnouncementDraft edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.UpdateAnnouncement,
            serverId => AldaDexAdminServerArgs.TryBuildUpdateAnnouncementArgs(serverId, read.Id, edited, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            DiffFields(
                new AnnouncementDraft(read.Title, read.Message, read.IntervalSec, read.DurationSec, read.Enabled),
                edited),
            ct,
            "announcement:" + read.Id);
    }

    /// <summary>
    /// No read is needed for a delete, and the id goes unchanged into both the builder and the
    /// target label.
    /// </summary>
    public Task<AdminActionResult> DeleteAnnouncementAsync(string announcementId, CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.DeleteAnnouncement,
            serverId => AldaDexAdminServerArgs.TryBuildDeleteAnnouncementArgs(serverId, announcementId, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "deleted" },
            ct,
            "announcement:" + announcementId);
    }

    /// <summary>
    /// The changed-field entry embeds the action text as given: an action A reports "control:A".
    /// Whether A is accepted is decided only by TryBuildServerControlArgs.
    /// </summary>
    public Task<AdminActionResult> RequestServerControlAsync(string action, CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.RequestServerControl,
            serverId => AldaDexAdminServerArgs.TryBuildServerControlArgs(serverId, action, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "control:" + action },
            ct);
    }

    /// <summary>
    /// Unlike the other edits, read here is the configuration itself rather than a page state, so
    /// the whole AutoRestartConfig is both the merge baseline and the diff baseline.
    /// </summary>
    public Task<AdminActionResult> SetAutoRestartConfigAsync(
        AutoRestartConfig? read,
        AutoRestartConfig edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetAutoRestartConfig,
            async (serverId, token) =>
            {
                if (read is null)
                {
                    return MissingRead;
                }
                var (fresh, _) = await ReadAutoRestartPageStateAsync(token);
                if (fresh is null)
                {
                    return MissingRead;
                }
                var merged = AldaDexAdminStateMerge.Merge(read, edited, fresh);
                object[]? built;
                return Built(AldaDexAdminServerArgs.TryBuildAutoRestartArgs(
                    serverId, merged, out built), built);
            },
            DiffFields(read, edited),
            ct);
    }

    /// <summary>
    /// AI-wipe edit: the builder gets the fresh read's Raw page together with the merged
    /// configuration.
    /// </summary>
    public Task<AdminActionResult> SetAiWipeConfigAsync(
        AiWipePageState? read,
        AiWipeConfig edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetAiWipeConfig,
            async (serverId, token) =>
            {
                if (read is null)
                {
                    return MissingRead;
                }
                var (fresh, _) = await ReadAiWipePageStateAsync(token);
                if (fresh is null)
                {
                    return MissingRead;
                }
                var merged = AldaDexAdminStateMerge.Merge(read.Config, edited, fresh.Config);
                object[]? built;
                return Built(AldaDexAdminServerArgs.TryBuildAiWipeArgs(
                    serverId, fresh.Raw, merged, out built), built);
            },
            DiffFields(read?.Config, edited),
            ct);
    }

    /// <summary>
    /// No read or confirmation happens at this level. The target is checked only by
    /// TryBuildPurgeAllArgs and is embedded in the label, so a target T gives "purge:T:all".
    /// </summary>
    public Task<AdminActionResult> PurgeAllAsync(string target, CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.PurgePopulation,
            serverId => AldaDexAdminServerArgs.TryBuildPurgeAllArgs(serverId, target, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "purge" },
            ct,
            "purge:" + target + ":all");
    }

    /// <summary>
    /// Only Enabled and Modes of the merged chat-log configuration reach the builder, and a logs
    /// page without a chat-log section counts as a missing read.
    /// </summary>
    public Task<AdminActionResult> SetChatLogConfigAsync(
        LogsConfigPageState? read,
        ChatLogConfig edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetChatLogConfig,
            async (serverId, token) =>
            {
                if (read?.ChatLog is null)
                {
                    return MissingRead;
                }
                var (fresh, _) = await ReadLogsConfigPageStateAsync(token);
                if (fresh?.ChatLog is null)
                {
                    return MissingRead;
                }
                var merged = AldaDexAdminStateMerge.Merge(read.ChatLog, edited, fresh.ChatLog);
                object[]? built;
                return Built(AldaDexAdminServerArgs.TryBuildChatLogArgs(
                    serverId, merged.Enabled, merged.Modes, out built), built);
            },
            DiffFields(read?.ChatLog, edited),
            ct);
    }

    /// <summary>
    /// There is no feed id before creation, so the target label uses the channel id instead.
    /// </summary>
    public Task<AdminActionResult> AddLogsFeedAsync(
        string channelId,
        IReadOnlyList<string> types,
        bool useEmbed,
        CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.AddLogsFeed,
            serverId => AldaDexAdminServerArgs.TryBuildAddLogsFeedArgs(serverId, channelId, types, useEmbed, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "channelId", "types", "useEmbed" },
            ct,
            "feed:new:" + channelId);
    }

    /// <summary>
    /// Removal needs no read; the feed id goes into both the arguments and the label.
    /// </summary>
    public Task<AdminActionResult> RemoveLogsFeedAsync(string feedId, CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.RemoveLogsFeed,
            serverId => AldaDexAdminServerArgs.TryBuildRemoveLogsFeedArgs(serverId, feedId, out var args)
                ? (args, null)
                : (null, "validation_failed"),
            new[] { "removed" },
            ct,
            "feed:" + feedId);
    }

    /// <summary>
    /// Killfeed edit: the builder receives only the server id and the merged configuration.
    /// </summary>
    public Task<AdminActionResult> SetKillfeedConfigAsync(
        KillfeedPageState? read,
        KillfeedConfig edited,
        CancellationToken ct = default)
    {
        return ExecuteServerAsyncCore(
            AdminCapability.SetKillfeedConfig,
            async (serverId, token) =>
            {
                if (read is null)
                {
                    return MissingRead;
                }
                var (fresh, _) = await ReadKillfeedPageStateAsync(token);
                if (fresh is null)
                {
                    return MissingRead;
                }
                var merged = AldaDexAdminStateMerge.Merge(read.Config, edited, fresh.Config);
                object[]? built;
                return Built(AldaDexAdminServerArgs.TryBuildKillfeedArgs(
                    serverId, merged, out built), built);
            },
            DiffFields(read?.Config, edited),
            ct);
    }

    /// <summary>
    /// A plain toggle with no validation path: BuildLiveFeedArgs always returns arguments and the
    /// error is null.
    /// </summary>
    public Task<AdminActionResult> SetLiveFeedEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        return ExecuteServerAsync(
            AdminCapability.SetLiveFeedEnabled,
            serverId => (AldaDexAdminServerArgs.BuildLiveFeedArgs(serverId, enabled), null),
            new[] { "enabled" },
            ct);
    }

    public Task<(DayCyclePageState? State, string? ReadError)> ReadDayCyclePageStateAsync(
        CancellationToken ct = default)
    {
        // Each page reader passes a page slug, a query string (empty here) and the parser that
        // turns the response into typed state; the result holds the state or a read error.
        return ReadServerPageAsync("day-cycle", "", AldaDexAdminPageParsers.ParseDayCycle, ct);
    }

    public async Task<(PopulationPageState? State, string? ReadError)> ReadPopulationPageStateAsync(
        CancellationToken ct = default)
    {
        var (state, readError) = await ReadServerPageAsync(
            "population",
            "",
            AldaDexAdminPageParsers.ParsePopulation,
            ct);
        // The event takes the server id from _getExpectedAldaDexServerId at the moment it is
        // raised, not from anything in the response.
        if (state is not null)
        {
            // Publish the freshly-read state to subscribers.
            RaiseConfigRead(() => PopulationStateRead?.Invoke(_getExpectedAldaDexServerId(), state));
        }
        return (state, readError);
    }

    /// <summary>Fires after a successful Population-page read with the expected
    /// server id and the fresh state.</summary>
    public event Action<string, PopulationPageState>? PopulationStateRead;

    /// <summary>Fires after a successful Group-limits read with the expected
    /// server id and the fresh state.</summary>
    public event Action<string, GroupLimitsPageState>? GroupLimitsStateRead;

    /// <summary>Fire a config-read event without letting a subscriber's failure
    /// undo the read that already succeeded.</summary>
    private static void RaiseConfigRead(Action raise)
    {
        // If a handler throws, the multicast invocation stops there, so handlers after it are not
        // called for this read.
        try
        {
            raise();
        }
        catch
        {
            // Best-effort local bookkeeping; never fail the caller's remote read.
        }
    }

    public Task<(MixpackPageState? State, string? ReadError)> ReadMixpackPageStateAsync(CancellationToken ct = default)
    {
        return ReadServerPageAsync("mixpacking", "", AldaDexAdminPageParsers.ParseMixpack, ct);
    }

    public Task<(MixpackRulesPageState? State, string? ReadError)> ReadMixpackRulesPageStateAsync(CancellationToken ct = default)
    {
        return ReadServerPageAsync("mixpack-rules", "", AldaDexAdminPageParsers.ParseMixpackRules, ct);
    }

    public Task<(AnnouncementsPageState? State, string? ReadError)> ReadAnnouncementsPageStateAsync(CancellationToken ct = default)
    {
        return ReadServerPageAsync("announcements", "", AldaDexAdminPageParsers.ParseAnnouncements, ct);
    }

    public Task<(AutoRestartConfig? State, string? ReadError)> ReadAutoRestartPageStateAsync(CancellationToken ct = default)
    {
        return ReadServerPageAsync("auto-restart", "", AldaDexAdminPageParsers.ParseAutoRestart, ct);
    }

    public Task<(AiWipePageState? State, string? ReadError)> ReadAiWipePageStateAsync(CancellationToken ct = default)
    {
        return ReadServerPageAsync("ai-wipe", "", AldaDexAdminPageParsers.ParseAiWipe, ct);
    }

    public Task<(LogsConfigPageState? State, string? ReadError)> ReadLogsConfigPageStateAsync(CancellationToken ct = default)
    {
        // Uses the same "logs" slug as ReadLogsPageAsync; it differs only in the empty query
        // string and the parser.
        return ReadServerPageAsync("logs", "", AldaDexAdminPageParsers.ParseLogsConfig, ct);
    }

    public Task<(KillfeedPageState? State, string? ReadError)> ReadKillfeedPageStateAsync(CancellationToken ct = default)
    {
        return ReadServerPageAsync("killfeed", "", AldaDexAdminPageParsers.ParseKillfeed, ct);
    }

    public Task<(AldaDexStaffPageState? State, string? ReadError)> ReadStaffPageStateAsync(CancellationToken ct = default)
    {
        return ReadServerPageAsync("admins", "", AldaDexAdminPageParsers.ParseStaff, ct);
    }

    public Task<(LiveFeedPageState? State, string? ReadError)> ReadLiveFeedPageStateAsync(CancellationToken ct = default)
    {
        return ReadServerPageAsync("live-feed", "", AldaDexAdminPageParsers.ParseLiveFeed, ct);
    }

    public Task<(LogsPage? Page, string? ReadError)> ReadLogsPageAsync(
        LogsQuery query,
        CancellationToken ct = default)
    {
        // The query string comes from BuildLogsQueryString, so filters that are blank or not valid
        // are left out of the request.
        return ReadServerPageAsync("logs", BuildLogsQueryString(query), AldaDexAdminPageParsers.ParseLogsPage, ct);
    }

    /// <summary>
    /// Example: Type " kill ", Search "a b" and Before " 120 " give
    /// "?type=kill&amp;q=a%20b&amp;before=120", while Before "12x" would be dropped. With no parts
    /// the result is empty, so no bare "?" is produced.
    /// </summary>
    internal static string BuildLogsQueryString(LogsQuery query)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(query.Type))
        {
            parts.Add("type=" + Uri.EscapeDataString(query.Type.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            parts.Add("q=" + Uri.EscapeDataString(query.Search.Trim()));
        }
        // Only all-digit tokens are valid cursors; an invalid token is left out,
        // so the default first page is read.
        if (!string.IsNullOrWhiteSpace(query.Before))
        {
            string trimmed = query.Before.Trim();
            // char.IsAsciiDigit accepts only the characters 0 to 9, so the cursor is appended
            // without escaping. An empty token would pass All, but blank input is already excluded
            // above.
            if (trimmed.All(char.IsAsciiDigit))
            {
                parts.Add("before=" + trimmed);
            }
        }
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    /// <summary>
    /// Parts are added in the order status, prio, q. Status is sent untrimmed and unescaped, so it
    /// must match an entry of TicketStatuses exactly, under that collection's own comparison.
    /// </summary>
    internal static string BuildTicketQueueQueryString(TicketQueueQuery query)
    {
        var parts = new List<string>();
        // Only known statuses are sent; anything else is left out.
        if (!string.IsNullOrWhiteSpace(query.Status)
            && AldaDexAdminKnownValues.TicketStatuses.Contains(query.Status))
        {
            parts.Add("status=" + query.Status);
        }
        if (query.UrgentOnly)
        {
            parts.Add("prio=urgent");
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            parts.Add("q=" + Uri.EscapeDataString(query.Search.Trim()));
        }
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    public Task<(TicketQueuePage? Page, string? ReadError)> ReadTicketQueueAsync(
        TicketQueueQuery query,
        CancellationToken ct = default)
    {
        return ReadServerPageAsync(
            "tickets",
            BuildTicketQueueQueryString(query),
            AldaDexAdminPageParsers.ParseTicketQueue,
            ct);
    }

    /// <summary>
    /// Player reads use a separate route. The URL is built only when both the expected server id
    /// and steamId are non-blank, and otherwise null is passed on. The route key is "players/" plus
    /// steamId either way.
    /// </summary>
    public async Task<(PlayerAdminPageState? State, string? ReadError)> ReadPlayerAdminPageStateAsync(
        string steamId,
        CancellationToken ct = default)
    {
        var serverId = _getExpectedAldaDexServerId();
        var playerUrl = string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(steamId)
            ? null
            : _buildPlayerUrl(serverId, steamId);
        var (state, readError) = await ReadRouteAsync(
            "players/" + steamId,
            playerUrl,
            AldaDexPlayerPageParser.Parse,
            ct);
        // AcceptCatalogs is called only when the read produced a state.
        if (state is not null)
        {
            AcceptCatalogs(state);
        }

        return (state, readError);
    }
}
