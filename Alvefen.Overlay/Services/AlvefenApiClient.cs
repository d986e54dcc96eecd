/*
 * Sends the overlay's HTTP calls to player routes, mostly under /api/v1/me, and to staff routes
 * under /api/v1/admin/overlay. The constructor adds version, instance and feature headers to the
 * shared HttpClient's defaults, and ApplyAuthHeader rewrites the default bearer token from the
 * session store before requests, so that header state is shared by every call on the client. Most
 * routes go through SendRawAsync, which rethrows caller cancellation, turns any other cancellation
 * into a private timeout exception and any other exception into a null response. The helper
 * families then turn null, non-success, timeout and unreadable JSON into ApiResult failures with
 * fixed error codes. AdminGet also pauses a route after a 429 answer, keyed by a path class in
 * which long hex ids become "*". Some calls use HttpClient directly and return null, false or an
 * empty list on a non-success status.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Alvefen.Contracts;
using Alvefen.Overlay.Services.AldaDexAdmin;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Authenticated client for the Alvefen.Api. Outbound requests carry
/// <c>Authorization: Bearer &lt;token&gt;</c> from the session store.
/// </summary>
public class AlvefenApiClient : IServerContextApi
{
    // One running overlay = one instance id, sent on every call (presence de-duplication, and so
    // the server logs can tell two overlays on the same account apart). Not a secret.
    public static readonly string InstanceId = Guid.NewGuid().ToString("N");

    // Set when an admin route answers 429: until that time, GET requests of the same path class fail
    // locally instead of reaching the provider. Timeouts are not recorded.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _adminRetryNotBefore =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Player-side route, so it goes through SendPostAsync and the /api/v1/me error keys rather
    /// than the admin helpers.
    /// </summary>
    internal const string WydalanieActionsPath = "/api/v1/me/mods/wydalanie/actions";

    /// <summary>
    /// The action string is checked before any network traffic and is then sent as the only field
    /// of the request body.
    /// </summary>
    public Task<ApiResult<WydalanieActionResultDto>> SendWydalanieActionAsync(
        string action, CancellationToken ct)
    {
        // The method is not async, so an unknown action throws here, at call time, instead of
        // coming back as a faulted task or a failed ApiResult.
        if (!WydalanieActions.IsKnown(action))
            throw new ArgumentOutOfRangeException(nameof(action));

        return SendPostAsync<WydalanieActionResultDto>(
            WydalanieActionsPath, new WydalanieActionRequest(action), ct);
    }

    /// <summary>
    /// Returns DateTimeOffset.MinValue when the path class has no entry, so AdminGet's "now &lt;
    /// until" test lets the request through. Entries are never removed, but an expired one compares
    /// earlier than now and has the same effect as no entry.
    /// </summary>
    public DateTimeOffset AdminRetryNotBefore(string path) =>
        _adminRetryNotBefore.TryGetValue(AdminPathClass(path), out var until)
            ? until
            : DateTimeOffset.MinValue;

    public static string AdminPathClass(string path)
    {
        // Only the part before the first '?' counts, so "?fresh=true", "?minutes=5" or
        // "?species=..." never create separate backoff entries.
        var relative = path.Split('?', 2)[0];
        return string.Join('/', relative.Split('/').Select(
            seg => seg.Length >= 16 && seg.All(c => char.IsAsciiHexDigit(c) || c == '-')
                ? "*"
                : seg));
    }


    /// <summary>
    /// Each admin getter passes a path relative to /api/v1/admin/overlay/, with no leading slash,
    /// to AdminGet, which adds the prefix and applies the 429 pause.
    /// </summary>
    public Task<ApiResult<OverlayAdminAccessDto>> GetAdminAccessAsync(CancellationToken ct) =>
        AdminGet<OverlayAdminAccessDto>("access", ct);

    public Task<ApiResult<OverlayAdminPlayersDto>> GetAdminPlayersAsync(CancellationToken ct) =>
        AdminGet<OverlayAdminPlayersDto>("players", ct);

    /// <summary>
    /// The id is escaped into a single path segment, and fresh only adds a query, which
    /// AdminPathClass ignores, so fresh and cached reads of a player share one pause.
    /// </summary>
    public Task<ApiResult<OverlayAdminPlayerDto>> GetAdminPlayerAsync(string id, CancellationToken ct, bool fresh = false) =>
        AdminGet<OverlayAdminPlayerDto>("players/" + Uri.EscapeDataString(id) + (fresh ? "?fresh=true" : ""), ct);

    /// <summary>
    /// A rate limit on this route pauses position reads for every player at once, since the id
    /// segment is folded into "*" only when it is long and hex-like; shorter ids each get their own
    /// entry.
    /// </summary>
    public Task<ApiResult<OverlayAdminPlayerPositionDto>> GetAdminPlayerPositionAsync(string id, CancellationToken ct) =>
        AdminGet<OverlayAdminPlayerPositionDto>("players/" + Uri.EscapeDataString(id) + "/position", ct);

    /// <summary>
    /// Same route shape as the player read with a "/garage" suffix; fresh=true is appended only
    /// when asked.
    /// </summary>
    public Task<ApiResult<GarageResponseDto>> GetAdminGarageAsync(string id, CancellationToken ct, bool fresh = false) =>
        AdminGet<GarageResponseDto>("players/" + Uri.EscapeDataString(id) + "/garage" + (fresh ? "?fresh=true" : ""), ct);

    public Task<ApiResult<WalletResponseDto>> GetAdminWalletAsync(string id, CancellationToken ct, bool fresh = false) =>
        AdminGet<WalletResponseDto>("players/" + Uri.EscapeDataString(id) + "/wallet" + (fresh ? "?fresh=true" : ""), ct);

    public Task<ApiResult<OverlayAdminServerDto>> GetAdminServerAsync(CancellationToken ct) =>
        AdminGet<OverlayAdminServerDto>("server", ct);

    public Task<ApiResult<OverlayAdminMapDto>> GetAdminMapAsync(CancellationToken ct) =>
        AdminGet<OverlayAdminMapDto>("map", ct);

    /// <summary>
    /// Minutes are clamped to 1..60 before they reach the query: 0 becomes 1, 90 becomes 60, 15
    /// stays 15.
    /// </summary>
    public Task<ApiResult<OverlayAdminTrailDto>> GetAdminTrailAsync(string id, int minutes, CancellationToken ct) =>
        AdminGet<OverlayAdminTrailDto>(
            $"players/{Uri.EscapeDataString(id)}/trail?minutes={Math.Clamp(minutes, 1, 60)}", ct);
    /// <summary>
    /// Written out in full instead of using AdminSend, but with the same outcome: POST through
    /// SendRawAsync and no 429 pause check, since only AdminGet keeps one.
    /// </summary>
    public async Task<ApiResult<ServerLimitsMirrorStatusDto>> UpdateServerLimitsMirrorAsync(ServerLimitsMirrorUpdateDto update, CancellationToken ct)
    {
        try
        {
            // The using disposes the response after the payload has been read or the error parsed.
            using var response = await SendRawAsync(HttpMethod.Post, "/api/v1/admin/overlay/server-limits-mirror", update, ct);
            // A null response means SendRawAsync caught a non-cancellation exception, such as a
            // connection failure.
            if (response is null)
                return ApiResult<ServerLimitsMirrorStatusDto>.Failure(
                    new ApiError("overlay_network", Loc.T("Ov_Error_AlvefenUnreachable")));
            if (!response.IsSuccessStatusCode)
                return ApiResult<ServerLimitsMirrorStatusDto>.Failure(await ReadErrorAsync(response));

            // A JSON null body yields a null payload that is still wrapped as Success.
            var payload = await response.Content.ReadFromJsonAsync<ServerLimitsMirrorStatusDto>(ct);
            return ApiResult<ServerLimitsMirrorStatusDto>.Success(payload);
        }
        catch (TimeoutApiException ex)
        {
            return ApiResult<ServerLimitsMirrorStatusDto>.Failure(ex.ToApiError());
        }
        catch (JsonException)
        {
            // A body that is not valid JSON for the DTO is reported with the admin
            // invalid-response message key, not the player one used by SendGetAsync.
            return ApiResult<ServerLimitsMirrorStatusDto>.Failure(
                new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidAdminResponse")));
        }
    }

    public Task<ApiResult<ServerLimitsVisibilityDto>> GetServerLimitsVisibilityAsync(CancellationToken ct) =>
        AdminGet<ServerLimitsVisibilityDto>("server-limits-visibility", ct);

    /// <summary>
    /// The visibility flag is the only field of the PUT body; the server answers with the resulting
    /// visibility state.
    /// </summary>
    public Task<ApiResult<ServerLimitsVisibilityDto>> SetServerLimitsVisibilityAsync(bool panelHidden, CancellationToken ct) =>
        AdminSend<ServerLimitsVisibilityDto>(
            HttpMethod.Put, "server-limits-visibility",
            new SetServerLimitsVisibilityRequestDto(panelHidden), ct);

    public Task<ApiResult<OverlayAdminVoiceSettingsDto>> GetAdminVoiceSettingsAsync(CancellationToken ct) =>
        AdminGet<OverlayAdminVoiceSettingsDto>("voice-settings", ct);

    /// <summary>
    /// PUT with the caller's request object unchanged; the response is read as the admin voice
    /// settings.
    /// </summary>
    public Task<ApiResult<OverlayAdminVoiceSettingsDto>> SetAdminVoiceSettingsAsync(
        SetCustomerServerVoiceSettingsRequestDto request, CancellationToken ct) =>
        AdminSend<OverlayAdminVoiceSettingsDto>(HttpMethod.Put, "voice-settings", request, ct);

    public Task<ApiResult<OverlayAdminGroupSettingsDto>> GetAdminVoiceGroupsAsync(CancellationToken ct) =>
        AdminGet<OverlayAdminGroupSettingsDto>("voice-groups", ct);

    /// <summary>
    /// Same shape as the voice settings write, for voice group settings.
    /// </summary>
    public Task<ApiResult<OverlayAdminGroupSettingsDto>> SetAdminVoiceGroupsAsync(
        SetCustomerServerGroupSettingsRequestDto request, CancellationToken ct) =>
        AdminSend<OverlayAdminGroupSettingsDto>(HttpMethod.Put, "voice-groups", request, ct);

    /// <summary>
    /// AdminPost sends a POST through AdminSend, so writes are never blocked by the 429 pause that
    /// AdminGet keeps.
    /// </summary>
    public Task<ApiResult<OverlayAdminCommandResultDto>> SendAdminAnnouncementAsync(
        OverlayAdminAnnounceRequestDto request, CancellationToken ct) =>
        AdminPost<OverlayAdminCommandResultDto>("commands/announce", request, ct);

    public Task<ApiResult<OverlayAdminArchiveListDto>> GetAdminTicketArchiveAsync(CancellationToken ct) =>
        AdminGet<OverlayAdminArchiveListDto>("ticket-archive", ct);

    /// <summary>
    /// kind is escaped, while the Guid is written in its default dashed form, which needs no
    /// escaping.
    /// </summary>
    public Task<ApiResult<TicketTranscriptDto>> GetAdminTicketTranscriptAsync(
        string kind, Guid id, CancellationToken ct) =>
        AdminGet<TicketTranscriptDto>(
            $"ticket-archive/{Uri.EscapeDataString(kind)}/{id}/transcript", ct);

    // Direct admin/player messaging.
    public Task<ApiResult<OverlayAdminConversationListDto>> GetAdminConversationsAsync(string? steamId, CancellationToken ct) =>
        AdminGet<OverlayAdminConversationListDto>(
            steamId is null ? "conversations" : $"conversations?steamId={Uri.EscapeDataString(steamId)}", ct);

    /// <summary>
    /// The conversation routes below answer with the whole conversation, so the caller can replace
    /// its copy from the result.
    /// </summary>
    public Task<ApiResult<OverlayAdminConversationDto>> CreateAdminConversationAsync(
        OverlayAdminConversationCreateRequest request, CancellationToken ct) =>
        AdminPost<OverlayAdminConversationDto>("conversations", request, ct);

    /// <summary>
    /// The reply text is wrapped in a request object; the conversation id goes in the path.
    /// </summary>
    public Task<ApiResult<OverlayAdminConversationDto>> ReplyAdminConversationAsync(Guid id, string body, CancellationToken ct) =>
        AdminPost<OverlayAdminConversationDto>($"conversations/{id}/reply", new OverlayAdminConversationReplyRequest(body), ct);

    /// <summary>
    /// Read, close and reopen send no body, so SendRawAsync attaches no Content to the POST.
    /// </summary>
    public Task<ApiResult<OverlayAdminConversationDto>> ReadAdminConversationAsync(Guid id, CancellationToken ct) =>
        AdminPost<OverlayAdminConversationDto>($"conversations/{id}/read", null, ct);

    public Task<ApiResult<OverlayAdminConversationDto>> CloseAdminConversationAsync(Guid id, CancellationToken ct) =>
        AdminPost<OverlayAdminConversationDto>($"conversations/{id}/close", null, ct);

    public Task<ApiResult<OverlayAdminConversationDto>> ReopenAdminConversationAsync(Guid id, CancellationToken ct) =>
        AdminPost<OverlayAdminConversationDto>($"conversations/{id}/reopen", null, ct);

    /// <summary>
    /// Uses POST to a "/delete" route rather than HTTP DELETE, and reports success as true without
    /// reading any body.
    /// </summary>
    public async Task<ApiResult<bool>> DeleteAdminConversationAsync(Guid id, CancellationToken ct)
    {
        try
        {
            using var response = await SendRawAsync(HttpMethod.Post, $"/api/v1/admin/overlay/conversations/{id}/delete", null, ct);
            // Same network failure code as AdminSend, so callers can handle both alike.
            if (response is null)
                return ApiResult<bool>.Failure(new ApiError("overlay_network", Loc.T("Ov_Error_AlvefenUnreachable")));
            return response.IsSuccessStatusCode
                ? ApiResult<bool>.Success(true)
                : ApiResult<bool>.Failure(await ReadErrorAsync(response));
        }
        catch (TimeoutApiException ex) { return ApiResult<bool>.Failure(ex.ToApiError()); }
    }
    /// <summary>
    /// Discord ticket routes follow the conversation pattern: reads through AdminGet, changes
    /// through AdminPost with the updated ticket returned.
    /// </summary>
    public Task<ApiResult<OverlayAdminDiscordTicketListDto>> GetAdminDiscordTicketsAsync(CancellationToken ct) =>
        AdminGet<OverlayAdminDiscordTicketListDto>("discord-tickets", ct);

    /// <summary>
    /// The Steam id is escaped into the path; a long all-digit id is folded into "*" for the 429
    /// pause.
    /// </summary>
    public Task<ApiResult<OverlayAdminDiscordTicketOptionsDto>> GetAdminDiscordTicketOptionsAsync(string steamId, CancellationToken ct) =>
        AdminGet<OverlayAdminDiscordTicketOptionsDto>("discord-tickets/for-player/" + Uri.EscapeDataString(steamId), ct);

    public Task<ApiResult<OverlayAdminDiscordTicketDto>> CreateAdminDiscordTicketForPlayerAsync(
        OverlayAdminDiscordTicketCreateRequest request, CancellationToken ct) =>
        AdminPost<OverlayAdminDiscordTicketDto>("discord-tickets/for-player", request, ct);

    public Task<ApiResult<OverlayAdminDiscordTicketDto>> GetAdminDiscordTicketAsync(Guid id, CancellationToken ct) =>
        AdminGet<OverlayAdminDiscordTicketDto>($"discord-tickets/{id}", ct);

    public Task<ApiResult<OverlayAdminDiscordTicketDto>> ReadAdminDiscordTicketAsync(Guid id, CancellationToken ct) =>
        AdminPost<OverlayAdminDiscordTicketDto>($"discord-tickets/{id}/read", null, ct);

    /// <summary>
    /// The requestId travels in the body next to the text, not as a header.
    /// </summary>
    public Task<ApiResult<OverlayAdminDiscordTicketDto>> ReplyAdminDiscordTicketAsync(
        Guid id, string body, string requestId, CancellationToken ct) =>
        AdminPost<OverlayAdminDiscordTicketDto>($"discord-tickets/{id}/reply", new OverlayAdminDiscordReplyRequest(body, requestId), ct);

    /// <summary>
    /// Both the ticket id and the message id go in the path; the POST carries no body.
    /// </summary>
    public Task<ApiResult<OverlayAdminDiscordTicketDto>> RetryAdminDiscordMessageAsync(Guid id, Guid messageId, CancellationToken ct) =>
        AdminPost<OverlayAdminDiscordTicketDto>($"discord-tickets/{id}/messages/{messageId}/retry", null, ct);

    public Task<ApiResult<OverlayAdminDiscordTicketDto>> ClaimAdminDiscordTicketAsync(Guid id, CancellationToken ct) =>
        AdminPost<OverlayAdminDiscordTicketDto>($"discord-tickets/{id}/claim", null, ct);

    /// <summary>
    /// A null reason is still sent, as a null field inside the close request body.
    /// </summary>
    public Task<ApiResult<OverlayAdminDiscordTicketDto>> CloseAdminDiscordTicketAsync(Guid id, string? reason, CancellationToken ct) =>
        AdminPost<OverlayAdminDiscordTicketDto>($"discord-tickets/{id}/close", new OverlayAdminDiscordCloseRequest(reason), ct);

    public Task<ApiResult<OverlayAdminDiscordTicketDto>> ReopenAdminDiscordTicketAsync(Guid id, CancellationToken ct) =>
        AdminPost<OverlayAdminDiscordTicketDto>($"discord-tickets/{id}/reopen", null, ct);

    /// <summary>
    /// Same pattern as deleting a conversation: POST to "/delete", true on any 2xx status.
    /// </summary>
    public async Task<ApiResult<bool>> DeleteAdminDiscordTicketAsync(Guid id, CancellationToken ct)
    {
        try
        {
            using var response = await SendRawAsync(HttpMethod.Post, $"/api/v1/admin/overlay/discord-tickets/{id}/delete", null, ct);
            if (response is null)
                return ApiResult<bool>.Failure(new ApiError("overlay_network", Loc.T("Ov_Error_AlvefenUnreachable")));
            return response.IsSuccessStatusCode
                ? ApiResult<bool>.Success(true)
                : ApiResult<bool>.Failure(await ReadErrorAsync(response));
        }
        catch (TimeoutApiException ex) { return ApiResult<bool>.Failure(ex.ToApiError()); }
    }
    /// <summary>
    /// Published with POST through AdminPost; the server's mirror status comes back as the result.
    /// </summary>
    public Task<ApiResult<AldaDexStaffMirrorStatusDto>> PublishStaffMirrorAsync(
        AldaDexStaffMirrorUpdateDto update, CancellationToken ct) =>
        AdminPost<AldaDexStaffMirrorStatusDto>("staff-mirror", update, ct);

    /// <summary>
    /// The member id is escaped into its own segment before "/result".
    /// </summary>
    public Task<ApiResult<IngameAdminResultAckDto>> ReportIngameAdminResultAsync(
        string memberId, IngameAdminResultDto result, CancellationToken ct) =>
        AdminPost<IngameAdminResultAckDto>("ingame-admins/" + Uri.EscapeDataString(memberId) + "/result", result, ct);

    public Task<ApiResult<IngameAdminMigrationDto>> GetIngameAdminMigrationAsync(CancellationToken ct) =>
        AdminGet<IngameAdminMigrationDto>("ingame-admins/migration", ct);

    public Task<ApiResult<GameAgentIngameAdminStatusDto>> GetIngameAdminGameAgentAsync(CancellationToken ct) =>
        AdminGet<GameAgentIngameAdminStatusDto>("ingame-admins/game-agent", ct);

    public Task<ApiResult<IngameAdminManualListDto>> GetIngameAdminManualAsync(CancellationToken ct) =>
        AdminGet<IngameAdminManualListDto>("ingame-admins/manual", ct);

    /// <summary>
    /// Adds one manual entry and returns the full manual list as the server now holds it.
    /// </summary>
    public Task<ApiResult<IngameAdminManualListDto>> AddIngameAdminManualAsync(
        string steamId64, string displayName, CancellationToken ct) =>
        AdminPost<IngameAdminManualListDto>(
            "ingame-admins/manual", new IngameAdminManualAddRequestDto(steamId64, displayName), ct);

    /// <summary>
    /// Removal is an HTTP DELETE with no body, and the answer is again the full manual list.
    /// </summary>
    public Task<ApiResult<IngameAdminManualListDto>> RemoveIngameAdminManualAsync(string steamId64, CancellationToken ct) =>
        AdminSend<IngameAdminManualListDto>(
            HttpMethod.Delete, "ingame-admins/manual/" + Uri.EscapeDataString(steamId64), null, ct);

    /// <summary>
    /// Sends the list of Steam ids wrapped in a notify request object.
    /// </summary>
    public Task<ApiResult<PlayerMessagesNotifyResultDto>> NotifyPlayerMessagesSentAsync(
        IReadOnlyList<string> steamIds, CancellationToken ct) =>
        AdminPost<PlayerMessagesNotifyResultDto>(
            "messages/notify", new PlayerMessagesNotifyDto(steamIds), ct);

    public Task<ApiResult<StaffRolePoliciesDto>> GetAdminRolePoliciesAsync(CancellationToken ct) =>
        AdminGet<StaffRolePoliciesDto>("roles", ct);

    /// <summary>
    /// The role id is escaped into the path; the policy update is the PUT body.
    /// </summary>
    public Task<ApiResult<StaffRolePolicyDto>> SaveAdminRolePolicyAsync(
        string roleId, StaffRolePolicyUpdateDto update, CancellationToken ct) =>
        AdminSend<StaffRolePolicyDto>(
            HttpMethod.Put, "roles/" + Uri.EscapeDataString(roleId) + "/policy", update, ct);

    /// <summary>
    /// Unlike the other deletes here this one is a real HTTP DELETE, but it likewise returns true
    /// without reading a body.
    /// </summary>
    public async Task<ApiResult<bool>> DeleteAdminRolePolicyAsync(string roleId, CancellationToken ct)
    {
        try
        {
            using var response = await SendRawAsync(
                HttpMethod.Delete, "/api/v1/admin/overlay/roles/" + Uri.EscapeDataString(roleId) + "/policy", null, ct);
            if (response is null)
                return ApiResult<bool>.Failure(
                    new ApiError("overlay_network", Loc.T("Ov_Error_AlvefenUnreachable")));
            return response.IsSuccessStatusCode
                ? ApiResult<bool>.Success(true)
                : ApiResult<bool>.Failure(await ReadErrorAsync(response));
        }
        catch (TimeoutApiException ex)
        {
            return ApiResult<bool>.Failure(ex.ToApiError());
        }
    }


    /// <summary>
    /// Read through AdminGet, so a 429 here pauses death-snapshot reads for the path class.
    /// </summary>
    public Task<ApiResult<DinoDeathSnapshotsDto>> GetAdminDeathSnapshotsAsync(string id, CancellationToken ct) =>
        AdminGet<DinoDeathSnapshotsDto>("players/" + Uri.EscapeDataString(id) + "/death-snapshots", ct);

    /// <summary>
    /// Starts a restore with an empty POST body; the Idempotency-Key header is added to this
    /// request only, so repeating the call with the same key can be matched by the server.
    /// garageChecked adds a query only when true.
    /// </summary>
    public Task<ApiResult<DinoDeathSnapshotDto>> BeginDinoRestoreAsync(
        string id, Guid snapshotId, string idempotencyKey,
        bool garageChecked, CancellationToken ct) =>
        AdminSend<DinoDeathSnapshotDto>(
            HttpMethod.Post,
            $"players/{Uri.EscapeDataString(id)}/death-snapshots/{snapshotId}/restore/begin"
                + (garageChecked ? "?garageChecked=true" : ""),
            null, ct,
            new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey });

    /// <summary>
    /// Restored is derived by exact, case-sensitive comparison: outcome "Restored" sends true,
    /// "restored" or "Failed" send false; the raw outcome string is sent as well. The same
    /// idempotency key as the begin call can be passed in.
    /// </summary>
    public Task<ApiResult<DinoDeathSnapshotDto>> CompleteDinoRestoreAsync(
        string id, Guid snapshotId, string idempotencyKey,
        string outcome, string? failureReason, CancellationToken ct) =>
        AdminSend<DinoDeathSnapshotDto>(
            HttpMethod.Post,
            $"players/{Uri.EscapeDataString(id)}/death-snapshots/{snapshotId}/restore/complete",
            new CompleteDinoRestoreRequestDto(
                outcome == "Restored", failureReason, Outcome: outcome),
            ct,
            new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey });

    /// <summary>
    /// Thin shortcut so POST callers need not name the method.
    /// </summary>
    private Task<ApiResult<T>> AdminPost<T>(string path, object? body, CancellationToken ct) =>
        AdminSend<T>(HttpMethod.Post, path, body, ct);

    /// <summary>
    /// Shared admin write path: prefixes /api/v1/admin/overlay/, passes any extra headers through,
    /// and neither checks nor records the 429 pause, so a rate-limited write only returns the
    /// server's parsed error.
    /// </summary>
    private async Task<ApiResult<T>> AdminSend<T>(
        HttpMethod method, string path, object? body, CancellationToken ct,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        try
        {
            // path is relative with no leading slash, so "roles/x/policy" becomes
            // "/api/v1/admin/overlay/roles/x/policy".
            using var response = await SendRawAsync(method, "/api/v1/admin/overlay/" + path, body, ct, headers);
            if (response is null)
                return ApiResult<T>.Failure(new ApiError("overlay_network", Loc.T("Ov_Error_AlvefenUnreachable")));
            if (!response.IsSuccessStatusCode)
                return ApiResult<T>.Failure(await ReadErrorAsync(response));
            // ReadFromJsonAsync returns default for a JSON null body, which is wrapped as Success;
            // callers must handle a null value.
            return ApiResult<T>.Success(await response.Content.ReadFromJsonAsync<T>(ct));
        }
        catch (TimeoutApiException ex) { return ApiResult<T>.Failure(ex.ToApiError()); }
        catch (JsonException)
        {
            return ApiResult<T>.Failure(new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidAdminResponse")));
        }
    }

    /// <summary>
    /// Admin read path with local backoff: check the pause, send, record a 429, then map the
    /// response like AdminSend.
    /// </summary>
    private async Task<ApiResult<T>> AdminGet<T>(string path, CancellationToken ct)
    {
        // Example: a 429 with "Retry-After: 30" at time t stores t + 30 s for the path class; any
        // GET of the same class before then fails here with provider_rate_limited and sends
        // nothing.
        if (DateTimeOffset.UtcNow < AdminRetryNotBefore(path))
            return ApiResult<T>.Failure(
                new ApiError("provider_rate_limited", Loc.T("Ov_Error_AdminRateLimited")));
        try
        {
            using var response = await SendRawAsync(HttpMethod.Get, "/api/v1/admin/overlay/" + path, null, ct);
            if (response is null)
                return ApiResult<T>.Failure(new ApiError("overlay_network", Loc.T("Ov_Error_AlvefenUnreachable")));
            // Recording happens before the success check, so the 429 still falls through and
            // returns the parsed server error for this call.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                // An absolute Retry-After date wins; otherwise the delta is added to now; with no
                // header AdminRequestRules.DefaultRateLimitPause is used. The indexer overwrites
                // any older entry for the class.
                _adminRetryNotBefore[AdminPathClass(path)] = response.Headers.RetryAfter?.Date
                    ?? DateTimeOffset.UtcNow.Add(response.Headers.RetryAfter?.Delta
                        ?? AdminRequestRules.DefaultRateLimitPause);
            }
            if (!response.IsSuccessStatusCode)
                return ApiResult<T>.Failure(await ReadErrorAsync(response));
            // Same null-payload behaviour as AdminSend: a JSON null is returned as a successful
            // default value.
            return ApiResult<T>.Success(await response.Content.ReadFromJsonAsync<T>(ct));
        }
        catch (TimeoutApiException ex) { return ApiResult<T>.Failure(ex.ToApiError()); }
        catch (JsonException)
        {
            return ApiResult<T>.Failure(new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidAdminResponse")));
        }
    }

    /// <summary>
    /// Header name that the constructor fills with CurrentVersion's result.
    /// </summary>
    public const string OverlayVersionHeader = "X-Alvefen-Overlay-Version";

    /// <summary>The request timed out; <see cref="ToApiError"/> carries the localized message.</summary>
    private sealed class TimeoutApiException : Exception
    {
        /// <summary>
        /// A new ApiError is built per call with code "overlay_timeout". The exception type is
        /// private; SendRawAsync throws it and every caller of SendRawAsync in this class catches
        /// it, so it does not leave the class.
        /// </summary>
        public ApiError ToApiError() => new("overlay_timeout", Loc.T("Ov_Error_Timeout"));
    }

    // "0.3.1+sha" is sent as "0.3.1"; without an informational version the assembly version is used.
    private static string? CurrentVersion()
    {
        // Reads the informational version attribute of the assembly running this code.
        var info = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Everything from the first '+' on is dropped.
        if (!string.IsNullOrWhiteSpace(info) && info.Contains('+'))
            info = info.Split('+')[0];
        if (string.IsNullOrWhiteSpace(info))
            info = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        // A null result makes the constructor skip the version header entirely.
        return string.IsNullOrWhiteSpace(info) ? null : info;
    }

    /// <summary>
    /// Requests use relative paths, so the client needs a BaseAddress. Its DefaultRequestHeaders
    /// hold the version, instance, feature and bearer headers, and any other user of the same
    /// instance sees the same headers.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Read at every ApplyAuthHeader call, not cached, so a changed token is used from the next
    /// request on.
    /// </summary>
    private readonly ISessionStore _sessionStore;

    /// <summary>
    /// The headers are added once, here, to the client's defaults; only the version header is
    /// conditional.
    /// </summary>
    public AlvefenApiClient(HttpClient http, ISessionStore sessionStore)
    {
        _http = http;
        _sessionStore = sessionStore;
        var version = CurrentVersion();
        if (version is not null)
            _http.DefaultRequestHeaders.TryAddWithoutValidation(OverlayVersionHeader, version);
        // InstanceId is static, so every client in one process sends the same value.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Alvefen-Overlay-Instance", InstanceId);
        _http.DefaultRequestHeaders.TryAddWithoutValidation(
            "X-Alvefen-Overlay-Features", "nutrition-v2");
    }

    /// <summary>
    /// Replaces the default Authorization header from the current token; a null token removes it,
    /// so a signed-out state sends no bearer header.
    /// </summary>
    private void ApplyAuthHeader()
    {
        var token = _sessionStore.CurrentToken;
        _http.DefaultRequestHeaders.Authorization = token is null
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Does not call ApplyAuthHeader, so the client's default Authorization is whatever the
    /// previous call left. Returns null on any non-success status; exceptions from HttpClient or
    /// JSON reading reach the caller.
    /// </summary>
    public async Task<SessionExchangeResponseDto?> ExchangeSessionAsync(string code, CancellationToken ct)
    {
        var response = await _http.PostAsJsonAsync("/api/v1/auth/session/exchange", new SessionExchangeRequestDto(code), ct);
        if (!response.IsSuccessStatusCode) return null;
        return await response.Content.ReadFromJsonAsync<SessionExchangeResponseDto>(ct);
    }

    /// <summary>
    /// Null on any non-success status, with no distinction between a rejected session and a server
    /// error; CheckSessionAsync makes that distinction.
    /// </summary>
    public async Task<MeResponseDto?> GetMeAsync(CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.GetAsync("/api/v1/me", ct);
        return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<MeResponseDto>(ct) : null;
    }

    /// <summary>
    /// Null means the request failed, while a successful answer without a server list becomes an
    /// empty array, so callers can tell "failed" from "none".
    /// </summary>
    public async Task<IReadOnlyList<ServerSummaryDto>?> GetMyServersAsync(CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.GetAsync("/api/v1/me/servers", ct);
        if (!response.IsSuccessStatusCode) return null;
        var payload = await response.Content.ReadFromJsonAsync<MeServersResponseDto>(ct);
        return payload?.Servers ?? Array.Empty<ServerSummaryDto>();
    }

    /// <summary>
    /// Returns only whether the status was a success; the response body is not read.
    /// </summary>
    public async Task<bool> SelectServerAsync(Guid serverId, CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.PostAsJsonAsync("/api/v1/session/server", new SelectServerRequestDto(serverId), ct);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Same route as TryGetBootstrapAsync, but every failure, including a 409, collapses to null.
    /// </summary>
    public async Task<BootstrapResponseDto?> GetBootstrapAsync(CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.GetAsync("/api/v1/bootstrap", ct);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<BootstrapResponseDto>(ct)
            : null;
    }

    /// <summary>
    /// The subscription document. Returns the status code so the caller can tell "unchanged" (304)
    /// from any other answer.
    /// </summary>
    public async Task<(System.Net.HttpStatusCode Status, OverlayEntitlementsDto? Payload)> GetEntitlementsAsync(
        string? knownRevision, CancellationToken ct)
    {
        // Only a 200 is parsed. A 304, or any other status including other 2xx codes, returns a
        // null payload next to the status.
        ApplyAuthHeader();
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/me/entitlements");
        // The revision is wrapped in double quotes to form an entity tag, e.g. "abc" becomes
        // "\"abc\"". An empty or null revision sends no If-None-Match, so the server answers in
        // full.
        if (!string.IsNullOrEmpty(knownRevision))
            request.Headers.TryAddWithoutValidation("If-None-Match", "\"" + knownRevision + "\"");
        using var response = await _http.SendAsync(request, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.OK)
            return (response.StatusCode,
                await response.Content.ReadFromJsonAsync<OverlayEntitlementsDto>(ct));
        return (response.StatusCode, null);
    }

    /// <summary>
    /// Splits the bootstrap failures into three results: Ok with a payload, NoActiveServer for a
    /// 409 Conflict, and Failed for everything else, including a success with a JSON null body.
    /// </summary>
    public async Task<BootstrapFetchResult> TryGetBootstrapAsync(CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.GetAsync("/api/v1/bootstrap", ct);
        if (response.IsSuccessStatusCode)
        {
            var payload = await response.Content.ReadFromJsonAsync<BootstrapResponseDto>(ct);
            return payload is null
                ? BootstrapFetchResult.Failed
                : new BootstrapFetchResult(payload, BootstrapFetchStatus.Ok);
        }

        return response.StatusCode == System.Net.HttpStatusCode.Conflict
            ? BootstrapFetchResult.NoActiveServer
            : BootstrapFetchResult.Failed;
    }

    /// <summary>
    /// Same null-versus-empty rule as GetMyServersAsync.
    /// </summary>
    public async Task<IReadOnlyList<ServerPresenceDto>?> GetMyPresenceAsync(CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.GetAsync("/api/v1/me/presence", ct);
        if (!response.IsSuccessStatusCode) return null;
        var payload = await response.Content.ReadFromJsonAsync<MePresenceResponseDto>(ct);
        return payload?.Servers ?? Array.Empty<ServerPresenceDto>();
    }

    /// <summary>
    /// Goes through SendGetAsync, so failures arrive as ApiResult errors rather than null.
    /// </summary>
    public async Task<ApiResult<ServerLimitsResponseDto>> GetServerLimitsAsync(CancellationToken ct)
    {
        return await SendGetAsync<ServerLimitsResponseDto>("/api/v1/me/server-limits", ct);
    }

    /// <summary>
    /// Null on any non-success status; exceptions reach the caller.
    /// </summary>
    public async Task<ServerStatusDto?> GetServerStatusAsync(CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.GetAsync("/api/v1/server/status", ct);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<ServerStatusDto>(ct)
            : null;
    }

    /// <summary>
    /// Drops the outcome, so a rejected session and a passing failure both become null here.
    /// </summary>
    public async Task<CurrentPlayerResponseDto?> GetCurrentPlayerAsync(CancellationToken ct) =>
        (await GetCurrentPlayerCheckedAsync(ct)).Player;

    /// <summary>
    /// Same lookup, but it tells a rejected session from a momentary failure, because
    /// the two lead to opposite answers: forget the credentials, and retry.
    /// </summary>
    public async Task<(CurrentPlayerResponseDto? Player, PlayerReadOutcome Outcome)>
        GetCurrentPlayerCheckedAsync(CancellationToken ct)
    {
        try
        {
            ApplyAuthHeader();
            using var response = await _http.GetAsync("/api/v1/me/player", ct);
            // SessionCheck.Classify maps the status code to a kind; only Valid goes on to read the
            // body.
            var kind = SessionCheck.Classify(response.StatusCode);
            if (kind == SessionCheckKind.Rejected)
                return (null, PlayerReadOutcome.Rejected);
            if (kind != SessionCheckKind.Valid)
                return (null, PlayerReadOutcome.Transient);
            // A success whose body is JSON null counts as transient, not rejected, so credentials
            // are kept.
            var payload = await response.Content.ReadFromJsonAsync<CurrentPlayerResponseDto>(ct);
            return payload is null
                ? (null, PlayerReadOutcome.Transient)
                : (payload, PlayerReadOutcome.Ok);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, PlayerReadOutcome.Transient);
        }
        catch (HttpRequestException)
        {
            // Connection-level failures also count as transient, so they never lead to dropping
            // the session.
            return (null, PlayerReadOutcome.Transient);
        }
        catch (JsonException)
        {
            return (null, PlayerReadOutcome.Transient);
        }
    }

    /// <summary>
    /// Null on failure; the body is read straight into a read-only list of entries.
    /// </summary>
    public async Task<IReadOnlyList<DietEntryDto>?> GetDietAsync(CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.GetAsync("/api/v1/me/diet", ct);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<IReadOnlyList<DietEntryDto>>(ct)
            : null;
    }

    /// <summary>
    /// Null on any non-success status.
    /// </summary>
    public async Task<CapabilitiesResponseDto?> GetCapabilitiesAsync(CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.GetAsync("/api/v1/capabilities", ct);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<CapabilitiesResponseDto>(ct)
            : null;
    }

    /// <summary>
    /// Failure and "no presets" both return an empty array here, so a caller cannot tell them
    /// apart.
    /// </summary>
    public async Task<IReadOnlyList<SkinPresetDto>> GetSkinPresetsAsync(CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.GetAsync("/api/v1/skin/presets", ct);
        if (!response.IsSuccessStatusCode) return Array.Empty<SkinPresetDto>();
        var payload = await response.Content.ReadFromJsonAsync<SkinPresetsResponseDto>(ct);
        return payload?.Presets ?? Array.Empty<SkinPresetDto>();
    }

    /// <summary>
    /// variation, pattern and theme go into the request as given, null when not chosen.
    /// </summary>
    public async Task<SkinPresetDto?> CreateSkinPresetAsync(string name, string species,
        IReadOnlyDictionary<string, string> colors, CancellationToken ct,
        // Optional body-pattern selection, saved with the palette.
        int? variation = null, int? pattern = null, int? theme = null)
    {
        ApplyAuthHeader();
        var response = await _http.PostAsJsonAsync("/api/v1/skin/presets",
            new CreateSkinPresetRequestDto(name, species, colors, variation, pattern, theme), ct);
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<SkinPresetDto>(ct)
            : null;
    }

    /// <summary>
    /// True only for a success status; the body is ignored.
    /// </summary>
    public async Task<bool> DeleteSkinPresetAsync(Guid id, CancellationToken ct)
    {
        ApplyAuthHeader();
        var response = await _http.DeleteAsync($"/api/v1/skin/presets/{id}", ct);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// The garage, wallet, quest, skin, shop and teleport calls below use the shared helpers, so
    /// they return ApiResult with the player error keys.
    /// </summary>
    public async Task<ApiResult<GarageResponseDto>> GetGarageAsync(CancellationToken ct)
    {
        return await SendGetAsync<GarageResponseDto>("/api/v1/me/garage", ct);
    }

    /// <summary>
    /// Park sends an empty POST; SendWriteAsync reports only success or the parsed error.
    /// </summary>
    public async Task<ApiResult> ParkGarageAsync(CancellationToken ct)
    {
        return await SendWriteAsync(HttpMethod.Post, "/api/v1/me/garage/park", null, ct);
    }

    /// <summary>
    /// The garage dino id is escaped into its own segment before "/restore".
    /// </summary>
    public async Task<ApiResult> RestoreGarageAsync(string garageDinoId, CancellationToken ct)
    {
        return await SendWriteAsync(HttpMethod.Post, "/api/v1/me/garage/" + Uri.EscapeDataString(garageDinoId) + "/restore", null, ct);
    }

    /// <summary>
    /// Selling is an HTTP DELETE on the same per-dino path that restore extends.
    /// </summary>
    public async Task<ApiResult> SellGarageAsync(string garageDinoId, CancellationToken ct)
    {
        return await SendWriteAsync(HttpMethod.Delete, "/api/v1/me/garage/" + Uri.EscapeDataString(garageDinoId), null, ct);
    }

    public async Task<ApiResult<WalletResponseDto>> GetWalletAsync(CancellationToken ct)
    {
        return await SendGetAsync<WalletResponseDto>("/api/v1/me/wallet", ct);
    }

    public async Task<ApiResult<QuestsResponseDto>> GetQuestsAsync(CancellationToken ct)
    {
        return await SendGetAsync<QuestsResponseDto>("/api/v1/me/quests", ct);
    }

    public async Task<ApiResult<OwnedSkinsResponseDto>> GetOwnedSkinsAsync(CancellationToken ct)
    {
        return await SendGetAsync<OwnedSkinsResponseDto>("/api/v1/me/skin/owned", ct);
    }

    public async Task<ApiResult<SkinShopResponseDto>> GetSkinShopAsync(CancellationToken ct)
    {
        return await SendGetAsync<SkinShopResponseDto>("/api/v1/me/skin/shop", ct);
    }

    /// <summary>
    /// The shop skin id goes in the body, not the path.
    /// </summary>
    public async Task<ApiResult> BuySkinAsync(string shopSkinId, CancellationToken ct)
    {
        return await SendWriteAsync(HttpMethod.Post, "/api/v1/me/skin/buy", new BuySkinRequestDto(shopSkinId), ct);
    }

    /// <summary>
    /// Apply and sell share the escaped preset path; apply adds "/apply" and uses POST, sell uses
    /// DELETE.
    /// </summary>
    public async Task<ApiResult> ApplyOwnedSkinAsync(string presetId, CancellationToken ct)
    {
        return await SendWriteAsync(HttpMethod.Post, "/api/v1/me/skin/" + Uri.EscapeDataString(presetId) + "/apply", null, ct);
    }

    public async Task<ApiResult> SellOwnedSkinAsync(string presetId, CancellationToken ct)
    {
        return await SendWriteAsync(HttpMethod.Delete, "/api/v1/me/skin/" + Uri.EscapeDataString(presetId), null, ct);
    }

    public async Task<ApiResult<DinoShopResponseDto>> GetDinoShopAsync(CancellationToken ct)
    {
        return await SendGetAsync<DinoShopResponseDto>("/api/v1/me/dinoshop", ct);
    }

    /// <summary>
    /// The shop dino id goes in the body.
    /// </summary>
    public async Task<ApiResult> BuyDinoAsync(string shopDinoId, CancellationToken ct)
    {
        return await SendWriteAsync(
            HttpMethod.Post, "/api/v1/me/dinoshop/buy", new BuyDinoRequestDto(shopDinoId), ct);
    }

    /// <summary>
    /// Sends name, species, gender and the colour map together in one POST body.
    /// </summary>
    public async Task<ApiResult> ApplyBuiltSkinAsync(
        string name, string species, string gender, IReadOnlyDictionary<string, string> colors, CancellationToken ct)
    {
        return await SendWriteAsync(
            HttpMethod.Post, "/api/v1/me/skin/apply",
            new ApplyBuiltSkinRequestDto(name, species, gender, colors), ct);
    }

    public async Task<ApiResult<TeleportLocationsResponseDto>> GetTeleportLocationsAsync(CancellationToken ct)
    {
        return await SendGetAsync<TeleportLocationsResponseDto>("/api/v1/me/teleport/locations", ct);
    }

    /// <summary>
    /// The location id goes in the body; the answer carries no payload.
    /// </summary>
    public async Task<ApiResult> TeleportAsync(string locationId, CancellationToken ct)
    {
        return await SendWriteAsync(
            HttpMethod.Post, "/api/v1/me/teleport", new TeleportRequestDto(locationId), ct);
    }

    public async Task<ApiResult<AldaDexOverlayStatusDto>> GetOverlayStatusAsync(CancellationToken ct)
    {
        return await SendGetAsync<AldaDexOverlayStatusDto>("/api/v1/me/overlay/status", ct);
    }

    /// <summary>
    /// SendRawAsync applies the auth header again, so the call here has no extra effect on the
    /// request. The token, the cookie header and the optional sid travel together in the POST body.
    /// </summary>
    public async Task<ApiResult<AldaDexOverlayStatusDto>> ConnectOverlayAsync(
        string token, string webSessionCookieHeader, CancellationToken ct, string? sid = null)
    {
        ApplyAuthHeader();
        HttpResponseMessage? response;
        try
        {
            response = await SendRawAsync(HttpMethod.Post, "/api/v1/me/overlay/connect",
                new ConnectAldaDexOverlayRequestDto(token, webSessionCookieHeader, sid), ct);
        }
        catch (TimeoutApiException ex) { return ApiResult<AldaDexOverlayStatusDto>.Failure(ex.ToApiError()); }
        // Same "overlay_network" code as the admin paths, but with the player network message key.
        if (response is null)
            return ApiResult<AldaDexOverlayStatusDto>.Failure(
                new ApiError("overlay_network", Loc.T("Ov_Error_Network")));
        if (!response.IsSuccessStatusCode)
            return ApiResult<AldaDexOverlayStatusDto>.Failure(await ReadErrorAsync(response));
        // A JSON null body is replaced with a status built from true, so a success always carries
        // a value. JSON errors here are not caught and reach the caller.
        var payload = await response.Content.ReadFromJsonAsync<AldaDexOverlayStatusDto>(ct)
                      ?? new AldaDexOverlayStatusDto(true);
        return ApiResult<AldaDexOverlayStatusDto>.Success(payload);
    }

    public async Task<ApiResult<OverlayAuthDiagnosticsDto>> GetOverlayDiagnosticsAsync(CancellationToken ct)
    {
        return await SendGetAsync<OverlayAuthDiagnosticsDto>("/api/v1/me/overlay/diagnostics", ct);
    }
    /// <summary>
    /// Disconnecting is a DELETE on the same route that ConnectOverlayAsync posts to.
    /// </summary>
    public async Task<ApiResult> DisconnectOverlayAsync(CancellationToken ct)
    {
        return await SendWriteAsync(HttpMethod.Delete, "/api/v1/me/overlay/connect", null, ct);
    }

    public async Task<ApiResult<OverlayMeDto>> GetOverlayMeAsync(CancellationToken ct)
    {
        return await SendGetAsync<OverlayMeDto>("/api/v1/me/overlay/me", ct);
    }

    public async Task<ApiResult<OverlayMapDto>> GetOverlayMapAsync(CancellationToken ct)
    {
        return await SendGetAsync<OverlayMapDto>("/api/v1/me/overlay/map", ct);
    }

    /// <summary>
    /// A POST with no body; the server's answer is returned as the ticket.
    /// </summary>
    public Task<ApiResult<LiveTicketResponseDto>> GetLiveTicketAsync(CancellationToken ct) =>
        SendPostAsync<LiveTicketResponseDto>("/api/v1/me/live/ticket", null, ct);

    public async Task<ApiResult<OverlaySkinDto>> GetOverlaySkinAsync(CancellationToken ct)
    {
        return await SendGetAsync<OverlaySkinDto>("/api/v1/me/overlay/skin", ct);
    }

    public async Task<ApiResult<SkinPalettesResponseDto>> GetSkinPalettesAsync(CancellationToken ct)
    {
        return await SendGetAsync<SkinPalettesResponseDto>("/api/v1/me/overlay/skin/palettes", ct);
    }

    /// <summary>
    /// Same flow as ConnectOverlayAsync; all four pattern values are required here, unlike
    /// PrepareSkinApplyAsync.
    /// </summary>
    public async Task<ApiResult<ApplyLiveSkinResponseDto>> ApplyLiveSkinAsync(
        IReadOnlyDictionary<string, string> colors, int variation, int pattern, int theme, CancellationToken ct)
    {
        ApplyAuthHeader();
        HttpResponseMessage? response;
        try
        {
            response = await SendRawAsync(HttpMethod.Post, "/api/v1/me/overlay/skin/apply",
                new ApplyLiveSkinRequestDto(colors, variation, pattern, theme), ct);
        }
        catch (TimeoutApiException ex) { return ApiResult<ApplyLiveSkinResponseDto>.Failure(ex.ToApiError()); }
        if (response is null)
            return ApiResult<ApplyLiveSkinResponseDto>.Failure(
                new ApiError("overlay_network", Loc.T("Ov_Error_Network")));
        if (!response.IsSuccessStatusCode)
            return ApiResult<ApplyLiveSkinResponseDto>.Failure(await ReadErrorAsync(response));

        // A JSON null body is replaced with a fixed default response, so success never carries
        // null.
        var payload = await response.Content.ReadFromJsonAsync<ApplyLiveSkinResponseDto>(ct)
            ?? new ApplyLiveSkinResponseDto(true, null, "ws-liveskin", null);
        return ApiResult<ApplyLiveSkinResponseDto>.Success(payload);
    }

    public Task<ApiResult<PlayerWebsiteInfoDto>> GetPlayerWebsiteAsync(CancellationToken ct) =>
        SendGetAsync<PlayerWebsiteInfoDto>("/api/v1/me/overlay/website", ct);

    /// <summary>
    /// Same request shape as the live apply, but variation, pattern and theme may be null.
    /// </summary>
    public Task<ApiResult<PreparedSkinApplyDto>> PrepareSkinApplyAsync(
        IReadOnlyDictionary<string, string> colors, int? variation, int? pattern, int? theme, CancellationToken ct) =>
        SendPostAsync<PreparedSkinApplyDto>("/api/v1/me/overlay/skin/prepare",
            new ApplyLiveSkinRequestDto(colors, variation, pattern, theme), ct);

    /// <summary>
    /// The support ticket routes escape the ticket id into a single path segment and return
    /// ApiResult.
    /// </summary>
    public Task<ApiResult<PlayerTicketListDto>> GetSupportTicketsAsync(CancellationToken ct) =>
        SendGetAsync<PlayerTicketListDto>("/api/v1/me/support/tickets", ct);

    public Task<ApiResult<PlayerTicketDetailDto>> GetSupportTicketAsync(string ticketId, CancellationToken ct) =>
        SendGetAsync<PlayerTicketDetailDto>("/api/v1/me/support/tickets/" + Uri.EscapeDataString(ticketId), ct);

    public Task<ApiResult<PlayerTicketCategoriesDto>> GetSupportCategoriesAsync(CancellationToken ct) =>
        SendGetAsync<PlayerTicketCategoriesDto>("/api/v1/me/support/categories", ct);

    // Staff messages for this player. The overload with a wait passes it to the server in seconds,
    // never negative; the one without answers at once.
    public Task<ApiResult<PlayerOverlayMessagesDto>> GetPlayerMessagesAsync(CancellationToken ct) =>
        SendGetAsync<PlayerOverlayMessagesDto>("/api/v1/me/messages", ct);

    /// <summary>
    /// Example: waitSeconds -5 sends wait=0, 20 sends wait=20; there is no upper bound. If
    /// HttpClient's own timeout is shorter than the wait, the call comes back as overlay_timeout.
    /// </summary>
    public Task<ApiResult<PlayerOverlayMessagesDto>> GetPlayerMessagesAsync(int waitSeconds, CancellationToken ct) =>
        SendGetAsync<PlayerOverlayMessagesDto>($"/api/v1/me/messages?wait={Math.Max(0, waitSeconds)}", ct);

    public Task<ApiResult<PlayerTicketUnreadDto>> GetSupportUnreadAsync(CancellationToken ct) =>
        SendGetAsync<PlayerTicketUnreadDto>("/api/v1/me/support/unread", ct);

    /// <summary>
    /// Creation posts the caller's request object as it is.
    /// </summary>
    public Task<ApiResult<PlayerTicketActionResultDto>> CreateSupportTicketAsync(
        PlayerTicketCreateRequest request, CancellationToken ct) =>
        SendPostAsync<PlayerTicketActionResultDto>("/api/v1/me/support/tickets", request, ct);

    /// <summary>
    /// The reply text is wrapped in a request object; the ticket id is escaped into the path.
    /// </summary>
    public Task<ApiResult<PlayerTicketActionResultDto>> ReplySupportTicketAsync(
        string ticketId, string body, CancellationToken ct) =>
        SendPostAsync<PlayerTicketActionResultDto>(
            "/api/v1/me/support/tickets/" + Uri.EscapeDataString(ticketId) + "/reply",
            new PlayerTicketReplyRequest(body), ct);

    /// <summary>
    /// Close and mark-read send empty POSTs to their own sub-routes.
    /// </summary>
    public Task<ApiResult<PlayerTicketActionResultDto>> CloseSupportTicketAsync(string ticketId, CancellationToken ct) =>
        SendPostAsync<PlayerTicketActionResultDto>(
            "/api/v1/me/support/tickets/" + Uri.EscapeDataString(ticketId) + "/close", null, ct);

    public Task<ApiResult<PlayerTicketActionResultDto>> MarkSupportTicketReadAsync(string ticketId, CancellationToken ct) =>
        SendPostAsync<PlayerTicketActionResultDto>(
            "/api/v1/me/support/tickets/" + Uri.EscapeDataString(ticketId) + "/read", null, ct);

    /// <summary>
    /// Three stages: send (timeout becomes a failure), check for null and status (null becomes
    /// overlay_network, non-success becomes the parsed error), then read JSON (invalid JSON becomes
    /// overlay_invalid_response). A JSON null body is returned as Success with a default value.
    /// </summary>
    private async Task<ApiResult<T>> SendPostAsync<T>(string path, object? body, CancellationToken ct)
    {
        HttpResponseMessage? response;
        try
        {
            response = await SendRawAsync(HttpMethod.Post, path, body, ct);
        }
        catch (TimeoutApiException ex)
        {
            return ApiResult<T>.Failure(ex.ToApiError());
        }

        if (response is null)
            return ApiResult<T>.Failure(new ApiError("overlay_network", Loc.T("Ov_Error_Network")));
        if (!response.IsSuccessStatusCode)
            return ApiResult<T>.Failure(await ReadErrorAsync(response));

        try
        {
            var payload = await response.Content.ReadFromJsonAsync<T>(ct);
            return ApiResult<T>.Success(payload);
        }
        catch (JsonException)
        {
            return ApiResult<T>.Failure(new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidResponse")));
        }
    }

    /// <summary>
    /// Same stages as SendPostAsync for a GET with no body; no 429 pause is kept on these player
    /// routes.
    /// </summary>
    private async Task<ApiResult<T>> SendGetAsync<T>(string path, CancellationToken ct)
    {
        HttpResponseMessage? response;
        try
        {
            response = await SendRawAsync(HttpMethod.Get, path, null, ct);
        }
        catch (TimeoutApiException ex)
        {
            return ApiResult<T>.Failure(ex.ToApiError());
        }

        if (response is null)
            return ApiResult<T>.Failure(new ApiError("overlay_network", Loc.T("Ov_Error_Network")));
        if (!response.IsSuccessStatusCode)
            return ApiResult<T>.Failure(await ReadErrorAsync(response));

        try
        {
            var payload = await response.Content.ReadFromJsonAsync<T>(ct);
            return ApiResult<T>.Success(payload);
        }
        catch (JsonException)
        {
            return ApiResult<T>.Failure(new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidResponse")));
        }
    }

    /// <summary>
    /// For calls with no typed answer: any success status gives a plain Success and the body is
    /// never read, so no JSON error can arise here.
    /// </summary>
    private async Task<ApiResult> SendWriteAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        HttpResponseMessage? response;
        try
        {
            response = await SendRawAsync(method, path, body, ct);
        }
        catch (TimeoutApiException ex)
        {
            return ApiResult.Failure(ex.ToApiError());
        }

        if (response is null)
            return ApiResult.Failure(new ApiError("overlay_network", Loc.T("Ov_Error_Network")));

        return response.IsSuccessStatusCode
            ? ApiResult.Success()
            : ApiResult.Failure(await ReadErrorAsync(response));
    }

    /// <summary>
    /// Core send used by all ApiResult paths. It sets the bearer header, builds a fresh request and
    /// maps exceptions: caller cancellation is rethrown, other cancellation becomes
    /// TimeoutApiException, anything else becomes a null response.
    /// </summary>
    private async Task<HttpResponseMessage?> SendRawAsync(
        HttpMethod method, string path, object? body, CancellationToken ct,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        ApplyAuthHeader();
        // The request is disposed when this method returns; the returned response is separate and
        // stays readable.
        using var request = new HttpRequestMessage(method, path);
        // A null body leaves the request without Content, which the empty POSTs above rely on.
        if (body is not null)
            request.Content = JsonContent.Create(body);
        // Extra headers such as Idempotency-Key are added to this request only, not to the client
        // defaults, so they never leak into later calls.
        if (headers is not null)
            foreach (var (name, value) in headers)
                request.Headers.TryAddWithoutValidation(name, value);
        try
        {
            return await _http.SendAsync(request, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw new TimeoutApiException();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The error body is parsed by ApiErrorParser.ReadAsync; every non-success branch here goes
    /// through it.
    /// </summary>
    private static Task<ApiError> ReadErrorAsync(HttpResponseMessage response)
        => ApiErrorParser.ReadAsync(response);


    /// <summary>
    /// Discord link status, one-time link code creation and unlinking use the player helpers.
    /// </summary>
    public Task<ApiResult<MeDiscordStatusDto>> GetDiscordLinkAsync(CancellationToken ct) =>
        SendGetAsync<MeDiscordStatusDto>("/api/v1/me/discord", ct);

    public Task<ApiResult<MeDiscordLinkCodeDto>> CreateDiscordLinkCodeAsync(CancellationToken ct) =>
        SendPostAsync<MeDiscordLinkCodeDto>("/api/v1/me/discord/link-code", null, ct);

    public Task<ApiResult> UnlinkDiscordAsync(CancellationToken ct) =>
        SendWriteAsync(HttpMethod.Delete, "/api/v1/me/discord", null, ct);

    // ---- Extras --------------------------------------------------------

    public Task<ApiResult<ExtrasShopDto>> GetExtrasAsync(CancellationToken ct) =>
        SendGetAsync<ExtrasShopDto>("/api/v1/me/extras", ct);

    /// <summary>
    /// The caller's idempotency key goes as a header on the prepare request only; the offer kind
    /// and id form the body.
    /// </summary>
    public Task<ApiResult<ExtrasPreparedPurchaseDto>> PrepareExtrasAsync(
        ExtrasOfferKind kind, string offerId, string idempotencyKey, CancellationToken ct) =>
        ExtrasPost<ExtrasPreparedPurchaseDto>(
            "/api/v1/me/extras/prepare", new BuyExtrasRequestDto(kind, offerId), ct,
            new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey });

    /// <summary>
    /// The purchase id from prepare, the outcome and an optional error are sent in the body, with
    /// no idempotency header.
    /// </summary>
    public Task<ApiResult<ExtrasPurchaseResultDto>> CompleteExtrasAsync(
        Guid purchaseId, string outcome, string? error, CancellationToken ct) =>
        ExtrasPost<ExtrasPurchaseResultDto>(
            "/api/v1/me/extras/complete", new CompleteExtrasRequestDto(purchaseId, outcome, error), ct);

    /// <summary>
    /// Same flow as AdminSend but for player paths, which are passed in full, and with the player
    /// invalid-response key; body is never null for its callers.
    /// </summary>
    private async Task<ApiResult<T>> ExtrasPost<T>(
        string path, object body, CancellationToken ct,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        try
        {
            using var response = await SendRawAsync(HttpMethod.Post, path, body, ct, headers);
            if (response is null)
                return ApiResult<T>.Failure(new ApiError("overlay_network", Loc.T("Ov_Error_Network")));
            if (!response.IsSuccessStatusCode)
                return ApiResult<T>.Failure(await ReadErrorAsync(response));
            return ApiResult<T>.Success(await response.Content.ReadFromJsonAsync<T>(ct));
        }
        catch (TimeoutApiException ex) { return ApiResult<T>.Failure(ex.ToApiError()); }
        catch (JsonException)
        {
            return ApiResult<T>.Failure(new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidResponse")));
        }
    }

    /// <summary>
    /// Admin extras read through AdminGet, so the 429 pause applies; the writes below use AdminSend
    /// or AdminPost.
    /// </summary>
    public Task<ApiResult<AdminExtrasOverviewDto>> GetAdminExtrasAsync(CancellationToken ct) =>
        AdminGet<AdminExtrasOverviewDto>("extras", ct);

    public Task<ApiResult<AdminExtrasOverviewDto>> UpdateExtrasMirrorAsync(
        ExtrasMirrorUpdateDto update, CancellationToken ct) =>
        AdminPost<AdminExtrasOverviewDto>("extras/mirror", update, ct);

    public Task<ApiResult<GarageLimitsMirrorStatusDto>> UpdateGarageLimitsMirrorAsync(
        GarageLimitsMirrorUpdateDto update, CancellationToken ct) =>
        AdminPost<GarageLimitsMirrorStatusDto>("garage-limits-mirror", update, ct);

    public Task<ApiResult<MapStyleMirrorStatusDto>> UpdateMapStyleMirrorAsync(
        MapStyleMirrorUpdateDto update, CancellationToken ct) =>
        AdminPost<MapStyleMirrorStatusDto>("map-style-mirror", update, ct);

    /// <summary>
    /// kind is interpolated as its enum name, and the offer id is escaped into its own segment.
    /// </summary>
    public Task<ApiResult<AdminExtrasOverviewDto>> SaveExtrasOfferAsync(
        ExtrasOfferKind kind, string offerId, SaveExtrasOfferSettingRequestDto request, CancellationToken ct) =>
        AdminSend<AdminExtrasOverviewDto>(
            HttpMethod.Put,
            $"extras/offers/{kind}/{Uri.EscapeDataString(offerId)}",
            request, ct);

    /// <summary>
    /// The species key is taken from the rule itself and escaped into the path, and the same rule
    /// is the PUT body.
    /// </summary>
    public Task<ApiResult<AdminExtrasOverviewDto>> SaveExtrasRuleAsync(
        ExtrasOfferKind kind, string offerId, ExtrasSpeciesRuleDto rule, CancellationToken ct) =>
        AdminSend<AdminExtrasOverviewDto>(
            HttpMethod.Put,
            $"extras/offers/{kind}/{Uri.EscapeDataString(offerId)}/species/{Uri.EscapeDataString(rule.SpeciesKey)}",
            rule, ct);

    /// <summary>
    /// HTTP DELETE with no body; the updated overview comes back.
    /// </summary>
    public Task<ApiResult<AdminExtrasOverviewDto>> DeleteExtrasRuleAsync(
        ExtrasOfferKind kind, string offerId, string species, CancellationToken ct) =>
        AdminSend<AdminExtrasOverviewDto>(
            HttpMethod.Delete,
            $"extras/offers/{kind}/{Uri.EscapeDataString(offerId)}/species/{Uri.EscapeDataString(species)}",
            null, ct);

    /// <summary>
    /// The action string is the only value set in the bulk request; the limits form below fills the
    /// other fields.
    /// </summary>
    public Task<ApiResult<AdminExtrasOverviewDto>> ExtrasBulkAsync(
        ExtrasOfferKind kind, string offerId, string action, CancellationToken ct) =>
        AdminPost<AdminExtrasOverviewDto>(
            $"extras/offers/{kind}/{Uri.EscapeDataString(offerId)}/bulk",
            new ExtrasBulkRequestDto(action), ct);

    // Same bulk route with the "set-limits" action and the given limits.
    public Task<ApiResult<AdminExtrasOverviewDto>> ExtrasBulkLimitsAsync(
        ExtrasOfferKind kind, string offerId,
        int? maxUses, int? windowHours, int? cooldownSeconds, CancellationToken ct) =>
        AdminPost<AdminExtrasOverviewDto>(
            $"extras/offers/{kind}/{Uri.EscapeDataString(offerId)}/bulk",
            new ExtrasBulkRequestDto("set-limits", maxUses, windowHours, cooldownSeconds), ct);

    /// <summary>
    /// Tiers are saved against the base offer id, with the caller's request as the PUT body.
    /// </summary>
    public Task<ApiResult<AdminExtrasOverviewDto>> SaveExtrasPriceTiersAsync(
        ExtrasOfferKind kind, string baseOfferId, SaveExtrasPriceTiersRequestDto request, CancellationToken ct) =>
        AdminSend<AdminExtrasOverviewDto>(
            HttpMethod.Put,
            $"extras/offers/{kind}/{Uri.EscapeDataString(baseOfferId)}/tiers",
            request, ct);

    /// <summary>
    /// The species goes in the query, which AdminPathClass drops, so a 429 on one species pauses
    /// previews for every species of that offer.
    /// </summary>
    public Task<ApiResult<ExtrasPreviewDto>> GetExtrasPreviewAsync(
        ExtrasOfferKind kind, string offerId, string species, CancellationToken ct) =>
        AdminGet<ExtrasPreviewDto>(
            $"extras/offers/{kind}/{Uri.EscapeDataString(offerId)}/preview?species={Uri.EscapeDataString(species)}",
            ct);

    // ---- Player-owned groups --------------------------

    private const string GroupsPath = "/api/v1/me/groups";

    /// <summary>
    /// Every group call except search answers with the whole group state, handled by
    /// SendGroupAsync.
    /// </summary>
    public Task<ApiResult<PlayerGroupStateDto>> GetGroupsAsync(CancellationToken ct) =>
        SendGetAsync<PlayerGroupStateDto>(GroupsPath, ct);

    /// <summary>
    /// A null name is sent as an empty string; the description is passed unchanged.
    /// </summary>
    public Task<ApiResult<PlayerGroupStateDto>> CreateGroupAsync(string name, string description, CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Post, GroupsPath,
            new CreatePlayerGroupRequestDto(name ?? "", description), ct);

    /// <summary>
    /// PATCH with nullable fields; a null field is sent as null in the body.
    /// </summary>
    public Task<ApiResult<PlayerGroupStateDto>> UpdateGroupAsync(
        string? name, string? description, bool? membersCanInvite, CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Patch, GroupsPath,
            new UpdatePlayerGroupRequestDto(name, description, membersCanInvite), ct);

    /// <summary>
    /// The query is trimmed before escaping, so "  rex " searches for "rex"; a null query throws.
    /// </summary>
    public Task<ApiResult<PlayerGroupSearchResponseDto>> SearchGroupPlayersAsync(string query, CancellationToken ct) =>
        SendGetAsync<PlayerGroupSearchResponseDto>("/api/v1/me/groups/search?q=" + Uri.EscapeDataString(query.Trim()), ct);

    /// <summary>
    /// Invite, remove and transfer send the player reference as the only body field.
    /// </summary>
    public Task<ApiResult<PlayerGroupStateDto>> InviteToGroupAsync(string playerRef, CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Post, "/api/v1/me/groups/invites",
            new PlayerGroupTargetRequestDto(playerRef), ct);

    /// <summary>
    /// Accept, decline and withdraw put the escaped invite id in the path and send no body.
    /// </summary>
    public Task<ApiResult<PlayerGroupStateDto>> AcceptGroupInviteAsync(string inviteId, CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Post,
            "/api/v1/me/groups/invites/" + Uri.EscapeDataString(inviteId) + "/accept", null, ct);

    public Task<ApiResult<PlayerGroupStateDto>> DeclineGroupInviteAsync(string inviteId, CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Post,
            "/api/v1/me/groups/invites/" + Uri.EscapeDataString(inviteId) + "/decline", null, ct);

    /// <summary>
    /// Withdrawing is an HTTP DELETE on the invite's own path.
    /// </summary>
    public Task<ApiResult<PlayerGroupStateDto>> WithdrawGroupInviteAsync(string inviteId, CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Delete,
            "/api/v1/me/groups/invites/" + Uri.EscapeDataString(inviteId), null, ct);

    public Task<ApiResult<PlayerGroupStateDto>> RemoveGroupMemberAsync(string playerRef, CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Post, "/api/v1/me/groups/members/remove",
            new PlayerGroupTargetRequestDto(playerRef), ct);

    public Task<ApiResult<PlayerGroupStateDto>> TransferGroupLeaderAsync(string playerRef, CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Post, "/api/v1/me/groups/leader",
            new PlayerGroupTargetRequestDto(playerRef), ct);

    /// <summary>
    /// Leave and disband are empty POSTs on fixed routes.
    /// </summary>
    public Task<ApiResult<PlayerGroupStateDto>> LeaveGroupAsync(CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Post, "/api/v1/me/groups/leave", null, ct);

    public Task<ApiResult<PlayerGroupStateDto>> DisbandGroupAsync(CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Post, "/api/v1/me/groups/disband", null, ct);

    /// <summary>
    /// The enabled flag is the only field of the PUT body.
    /// </summary>
    public Task<ApiResult<PlayerGroupStateDto>> SetGroupVoiceAsync(bool enabled, CancellationToken ct) =>
        SendGroupAsync(HttpMethod.Put, "/api/v1/me/groups/voice",
            new PlayerGroupVoiceRequestDto(enabled), ct);

    /// <summary>
    /// Like SendGetAsync, except that a JSON null body is a failure here, so a success always
    /// carries a group state.
    /// </summary>
    private async Task<ApiResult<PlayerGroupStateDto>> SendGroupAsync(
        HttpMethod method, string path, object? body, CancellationToken ct)
    {
        HttpResponseMessage? response;
        try { response = await SendRawAsync(method, path, body, ct); }
        catch (TimeoutApiException ex) { return ApiResult<PlayerGroupStateDto>.Failure(ex.ToApiError()); }
        if (response is null)
            return ApiResult<PlayerGroupStateDto>.Failure(
                new ApiError("overlay_network", Loc.T("Ov_Error_Network")));
        // Disposes the response on every path out of the block, including errors.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                return ApiResult<PlayerGroupStateDto>.Failure(await ReadErrorAsync(response));
            try
            {
                var payload = await response.Content.ReadFromJsonAsync<PlayerGroupStateDto>(ct);
                return payload is null
                    ? ApiResult<PlayerGroupStateDto>.Failure(
                        new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidResponse")))
                    : ApiResult<PlayerGroupStateDto>.Success(payload);
            }
            catch (JsonException)
            {
                return ApiResult<PlayerGroupStateDto>.Failure(
                    new ApiError("overlay_invalid_response", Loc.T("Ov_Error_InvalidResponse")));
            }
        }
    }
    /// <summary>
    /// Session probe on /api/v1/me that returns the classified kind with the HTTP status, or no
    /// status when the request did not complete.
    /// </summary>
    public async Task<SessionCheck> CheckSessionAsync(CancellationToken ct)
    {
        try
        {
            ApplyAuthHeader();
            using var response = await _http.GetAsync("/api/v1/me", ct);
            var kind = SessionCheck.Classify(response.StatusCode);
            if (kind != SessionCheckKind.Valid)
                return new SessionCheck(kind, null, (int)response.StatusCode);

            var payload = await response.Content.ReadFromJsonAsync<MeResponseDto>(ct);
            // A success with a JSON null body is transient, not rejected, so a caller would retry
            // rather than drop the session.
            return payload is null
                ? new SessionCheck(SessionCheckKind.Transient, null, (int)response.StatusCode)
                : new SessionCheck(SessionCheckKind.Valid, payload, (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // HttpClient's own timeout gives Transient with no status; caller cancellation passes
            // through.
            return new SessionCheck(SessionCheckKind.Transient, null);
        }
        catch (HttpRequestException)
        {
            return new SessionCheck(SessionCheckKind.Transient, null);
        }
        catch (JsonException)
        {
            return new SessionCheck(SessionCheckKind.Transient, null);
        }
    }

    /// <summary>
    /// Raw pass-through for /api/v1/me/voice/ routes that returns the status and body text
    /// unparsed. Only the exact string "POST" sends a POST; any other value, such as "post" or
    /// "DELETE", sends a GET.
    /// </summary>
    public async Task<(int HttpStatus, string JsonBody)> VoiceRequestAsync(
        string method, string relativePath, string? jsonBody, CancellationToken ct)
    {
        ApplyAuthHeader();
        using var request = new HttpRequestMessage(
            method == "POST" ? HttpMethod.Post : HttpMethod.Get,
            "/api/v1/me/voice/" + relativePath);
        // A blank body is sent as "{}" so the POST still carries valid JSON; GET requests carry no
        // content.
        if (method == "POST")
            request.Content = new StringContent(
                string.IsNullOrWhiteSpace(jsonBody) ? "{}" : jsonBody,
                System.Text.Encoding.UTF8, "application/json");
        // Status 0 with a fixed error body stands for any failure except the caller's own
        // cancellation, which is rethrown.
        try
        {
            // ConfigureAwait(false) lets the continuation run off the caller's synchronization
            // context.
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var code = (int)response.StatusCode;
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (code, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return (0, "{\"error\":\"network\"}"); }
    }

    /// <summary>
    /// Voice group calls use the player helpers and return the group status.
    /// </summary>
    public Task<ApiResult<VoiceGroupStatusDto>> GetVoiceGroupAsync(CancellationToken ct)
        => SendGetAsync<VoiceGroupStatusDto>("/api/v1/me/voice/group", ct);

    public Task<ApiResult<VoiceGroupStatusDto>> CreateVoiceGroupAsync(CancellationToken ct)
        => SendPostAsync<VoiceGroupStatusDto>("/api/v1/me/voice/group/create", null, ct);

    /// <summary>
    /// Invite and kick send the peer id as the only body field.
    /// </summary>
    public Task<ApiResult<VoiceGroupStatusDto>> InviteToVoiceGroupAsync(string peerId, CancellationToken ct)
        => SendPostAsync<VoiceGroupStatusDto>("/api/v1/me/voice/group/invite",
            new VoiceGroupTargetDto(peerId), ct);

    public Task<ApiResult<VoiceGroupStatusDto>> KickFromVoiceGroupAsync(string peerId, CancellationToken ct)
        => SendPostAsync<VoiceGroupStatusDto>("/api/v1/me/voice/group/kick",
            new VoiceGroupTargetDto(peerId), ct);

    /// <summary>
    /// Leave, accept and decline are empty POSTs whose answer is the updated group status.
    /// </summary>
    public Task<ApiResult<VoiceGroupStatusDto>> LeaveVoiceGroupAsync(CancellationToken ct)
        => SendPostAsync<VoiceGroupStatusDto>("/api/v1/me/voice/group/leave", null, ct);

    public Task<ApiResult<VoiceGroupStatusDto>> AcceptVoiceGroupInviteAsync(CancellationToken ct)
        => SendPostAsync<VoiceGroupStatusDto>("/api/v1/me/voice/group/accept", null, ct);

    public Task<ApiResult<VoiceGroupStatusDto>> DeclineVoiceGroupInviteAsync(CancellationToken ct)
        => SendPostAsync<VoiceGroupStatusDto>("/api/v1/me/voice/group/decline", null, ct);
}
