using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alvefen.Contracts;
using Alvefen.Overlay.Services.Voice;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Pure Groups presentation logic: the two-column width rule, member ordering, role, voice-state,
/// invite-countdown and application-error → copy mapping. Deliberately free of WPF and I/O so the
/// rules live in exactly one place and can be unit-tested without a window or a server.
/// </summary>
public static class GroupsPresentation
{
    /// <summary>Below this content width the tab folds to a single stacked column (FR-27).</summary>
    public const double TwoColumnMinWidth = 760;

    /// <summary>Speaking colour used on a speaking member, matching the voice UI's speaking blue.</summary>
    public const string GroupSpeakingColor = "#7AA2FF";

    /// <summary>
    /// The boundary is inclusive: exactly 760 still gets two columns.
    /// </summary>
    public static int Columns(double contentWidth) => contentWidth >= TwoColumnMinWidth ? 2 : 1;

    /// <summary>
    /// A null or blank leader yields the generic title instead of a name with an empty slot.
    /// </summary>
    public static string DefaultName(string? leader)
        => string.IsNullOrWhiteSpace(leader)
            ? Loc.T("Ov_Groups_Title")
            : Loc.F("Ov_Groups_DefaultName", leader.Trim());

    /// <summary>
    /// If no member is flagged, this returns null, and DisplayName then falls back to the generic
    /// title.
    /// </summary>
    public static PlayerGroupMemberDto? Leader(PlayerGroupDto group)
        => group.Members.FirstOrDefault(m => m.IsLeader);

    public static PlayerGroupMemberDto? Me(PlayerGroupDto group)
        => group.Members.FirstOrDefault(m => m.IsMe);

    /// <summary>The explicit name, else the localised default. Always trimmed.</summary>
    public static string DisplayName(PlayerGroupDto group)
        => !string.IsNullOrWhiteSpace(group.Name)
            ? group.Name.Trim()
            : DefaultName(Leader(group)?.Name);

    /// <summary>
    /// With no group name, the leader's name is used, then the sender's. When both are null,
    /// DefaultName falls back to the plain title.
    /// </summary>
    public static string InviteGroupName(PlayerGroupInviteDto invite)
        => !string.IsNullOrWhiteSpace(invite.GroupName)
            ? invite.GroupName.Trim()
            : DefaultName(invite.LeaderName ?? invite.FromName);

    /// <summary>
    /// First letter or digit of the name, uppercased — the avatar monogram. Never null: a name
    /// without one yields "?" so the avatar circle does not collapse.
    /// </summary>
    public static string Monogram(string? name)
    {
        // For a sequence of chars, FirstOrDefault yields '\0' when nothing matches. '\0' is
        // neither a letter nor a digit, so default here always means none was found.
        var first = (name ?? "").FirstOrDefault(char.IsLetterOrDigit);
        return first == default ? "?" : char.ToUpper(first, Loc.Culture).ToString();
    }

    public static string MemberCount(int count, int max) => Loc.F("Ov_Groups_Members", count, max);

    // ── ordering ────────────────────────────────────────────────────────

    /// <summary>
    /// Leader first, then online members, then everyone else oldest-first with a case-insensitive
    /// name tiebreak so the list does not jitter between snapshots (contract § 3.5 recommends this
    /// presentation-side tiebreak; the server keeps its own deterministic order independently).
    /// </summary>
    public static IReadOnlyList<PlayerGroupMemberDto> OrderedMembers(IEnumerable<PlayerGroupMemberDto> members)
        => members
            .OrderByDescending(m => m.IsLeader)
            .ThenByDescending(m => m.Online)
            .ThenBy(m => m.JoinedAt)
            .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The freshly-issued ref for the same session member, taken from the newest snapshot — always
    /// act on this, never on a cached ref (the promotion rebinds it, current-state-contract § 3.5).
    /// </summary>
    public static string? FreshRef(PlayerGroupDto? newest, PlayerGroupMemberDto member)
        => newest?.Members.FirstOrDefault(m => m.JoinedAt == member.JoinedAt && string.Equals(m.Name, member.Name, StringComparison.Ordinal))?.PlayerRef
            ?? member.PlayerRef;

    /// <summary>
    /// Who leadership passes to: the oldest remaining member — exactly the server's own next-leader
    /// rule (contract § 3.6), so the confirmation copy names who will really get the role.
    /// </summary>
    public static PlayerGroupMemberDto? NextLeader(PlayerGroupDto group)
        => group.Members.Where(m => !m.IsMe).OrderBy(m => m.JoinedAt).FirstOrDefault();

    // ── countdowns ──────────────────────────────────────────────────────

    /// <summary>Remaining time on an invite — never the bare expiry instant (FR-9).</summary>
    public static string Countdown(DateTimeOffset expiresAt, DateTimeOffset now)
    {
        var remaining = expiresAt - now;
        // Exactly at the expiry instant counts as expired. This matches OpenInvites and
        // OpenOutgoing, which keep only ExpiresAt > now.
        if (remaining <= TimeSpan.Zero)
        {
            return Loc.T("Ov_Groups_Expired");
        }

        // Both units round up, so the text never undershoots the real time. 90 s shows as 2
        // minutes, exactly 60 s as 1 minute, and 59.2 s as 60 seconds.
        var span = remaining.TotalSeconds >= 60
            ? Loc.F("Ov_Groups_Minutes", (int)Math.Ceiling(remaining.TotalMinutes))
            : Loc.F("Ov_Groups_Seconds", Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds)));

        return Loc.F("Ov_Groups_ExpiresIn", span);
    }

    /// <summary>The unexpired incoming invites, soonest to expire first.</summary>
    public static IReadOnlyList<PlayerGroupInviteDto> OpenInvites(PlayerGroupStateDto? state, DateTimeOffset now)
        => state?.Invites.Where(i => i.ExpiresAt > now).OrderBy(i => i.ExpiresAt).ToList()
           ?? (IReadOnlyList<PlayerGroupInviteDto>)Array.Empty<PlayerGroupInviteDto>();

    /// <summary>Leader/author-visible outgoing invites, only while the group exists.</summary>
    public static IReadOnlyList<PlayerGroupOutgoingInviteDto> OpenOutgoing(PlayerGroupDto? group, DateTimeOffset now)
        => group?.PendingInvites.Where(i => i.ExpiresAt > now).OrderBy(i => i.ExpiresAt).ToList()
           ?? (IReadOnlyList<PlayerGroupOutgoingInviteDto>)Array.Empty<PlayerGroupOutgoingInviteDto>();

    // ── permissions (what the view renders — the server re-checks, FR-8) ─────

    /// <summary>Everything the tab draws solely from server permission flags (FR-26).</summary>
    public sealed record Permissions(
        bool InGroup,
        bool IsLeader,
        bool CanSearch,
        bool CanManageMembers,
        bool CanEditSettings,
        bool CanDisband,
        bool CanLeave,
        bool ShowVoice,
        bool InvitesDisabled,
        bool InviteLeaderOnly);

    public static Permissions PermissionsOf(PlayerGroupStateDto? state)
    {
        // A null state or null rules leaves every flag false. The "== true" comparisons turn a
        // missing value into false rather than null.
        var rules = state?.Rules;
        var group = state?.Group;
        var invitesEnabled = rules?.InvitesEnabled == true;
        var isLeader = group?.IAmLeader == true;
        // && binds tighter than ||, so this reads as "invites on and not in a group, or invites on
        // and this member may invite". Outside a group, the rules flag alone decides. The group!
        // dereference is only reached when invitesEnabled is true and the first term was false,
        // which means group is non-null.
        var canInvite = invitesEnabled && group is null || (invitesEnabled && group!.ICanInvite);
        return new Permissions(
            InGroup: group is not null,
            IsLeader: isLeader,
            CanSearch: canInvite && group is null || (canInvite && group!.Members.Count < group.MaxMembers),
            CanManageMembers: isLeader,
            CanEditSettings: isLeader,
            CanDisband: isLeader,
            CanLeave: group is not null,
            ShowVoice: group is not null && rules?.GroupVoiceAvailable == true,
            InvitesDisabled: invitesEnabled == false && rules is not null,
            InviteLeaderOnly: group is not null && invitesEnabled && group.ICanInvite == false);
    }

    /// <summary>
    /// Removing, promoting or trust-listing a member is offered to the leader for any row but
    /// their own — a stale row simply earns one of the specific errors below, no harm (contract
    /// § 3.5). The server is the authority either way.
    /// </summary>
    public static bool CanActOn(PlayerGroupDto group, PlayerGroupMemberDto member)
        => group.IAmLeader && !member.IsMe;

    /// <summary>Withdrawing an invite is the author's right or the leader's (contract § 3.5).</summary>
    public static bool CanWithdraw(PlayerGroupDto group, PlayerGroupOutgoingInviteDto invite)
        => group.IAmLeader || invite.FromMe;

    // ── voice rules (FR-19) ─────────────────────────────────────────────

    /// <summary>
    /// What the voice-status slot on a member row shows. A peer's status is only claimable from the
    /// capability snapshot's <c>VoiceConnected</c>/<c>VoicePeerId</c>; this client's speaking state
    /// comes from its own <see cref="VoiceSnapshot"/>. Unavailable voice hides the slot entirely.
    /// </summary>
    public enum MemberVoice
    {
        /// <summary>Voice unavailable or not connected.</summary>
        None,

        /// <summary>This member turned group voice off.</summary>
        Off,

        /// <summary>Group voice on and connected, nobody talking.</summary>
        Connected,

        /// <summary>Locked mute (own mute, or locally muted on this client).</summary>
        Muted,

        /// <summary>Speaking on the <c>group</c> channel (colour + text, FR-23).</summary>
        SpeakingGroup,

        /// <summary>Speaking on proximity.</summary>
        SpeakingNear,
    }

    public static MemberVoice VoiceOf(PlayerGroupMemberDto member, VoiceSnapshot? voice, bool groupVoiceAvailable)
    {
        if (!groupVoiceAvailable)
        {
            return MemberVoice.None;
        }
        if (!member.GroupVoiceEnabled)
        {
            return MemberVoice.Off;
        }
        if (member.IsMe)
        {
            // The checks run in a fixed priority: unavailable, then voice off, then not connected,
            // then mute, then speaking. Reordering them changes what a muted or speaking member
            // shows.
            if (voice is null || voice.State != VoiceConnectionState.Connected)
            {
                return MemberVoice.None;
            }
            if (voice.Muted)
            {
                return MemberVoice.Muted;
            }
            // Only the exact strings "group" and "prox" mean speaking. Null or any other channel
            // shows as plain Connected.
            return voice.TalkChannel switch
            {
                "group" => MemberVoice.SpeakingGroup,
                "prox" => MemberVoice.SpeakingNear,
                _ => MemberVoice.Connected,
            };
        }
        // A null VoiceConnected is treated the same as false.
        if (member.VoiceConnected != true)
        {
            return MemberVoice.None;
        }
        // Join the peer's session id to the overlay's peer list for its talk state.
        var peer = string.IsNullOrEmpty(member.VoicePeerId) || voice is null
            ? null
            : voice.Peers.FirstOrDefault(p => p.PeerId == member.VoicePeerId);
        // A local mute on this client outranks the peer's speaking state.
        if (peer?.LocallyMuted == true)
        {
            return MemberVoice.Muted;
        }
        // When the peer cannot be matched (no id, no snapshot, or not in the list), peer is null.
        // The member still shows Connected, because the capability snapshot says so.
        return peer?.Speaking switch
        {
            "group" => MemberVoice.SpeakingGroup,
            "prox" => MemberVoice.SpeakingNear,
            _ => MemberVoice.Connected,
        };
    }

    /// <summary>The voice-status text paired with the accent colour, so the state is never colour-only (FR-23).</summary>
    public static string VoiceText(MemberVoice state) => state switch
    {
        MemberVoice.Off => Loc.T("Ov_Groups_VoiceOff"),
        MemberVoice.Connected => Loc.T("Ov_Groups_InVoice"),
        MemberVoice.Muted => Loc.T("Ov_Groups_Muted"),
        MemberVoice.SpeakingGroup or MemberVoice.SpeakingNear => Loc.T("Ov_Groups_Speaking"),
        _ => Loc.T("Ov_Groups_NotInVoice"),
    };

    // ── error and limit copy (FR-14) ────────────────────────────────────

    public static bool IsFeatureOff(string? code)
        => code is "feature_not_licensed" or "license_not_usable" or "feature_not_entitled";

    /// <summary>
    /// A null or unknown code falls through to the generic message. The three feature-off codes
    /// share one key and stay in step with IsFeatureOff.
    /// </summary>
    public static string ErrorKey(string? code) => code switch
    {
        "group_not_found" => "Ov_Groups_Error_GroupNotFound",
        "invite_not_found" => "Ov_Groups_Error_InviteNotFound",
        "target_not_found" => "Ov_Groups_Error_TargetNotFound",
        "target_not_member" => "Ov_Groups_Error_TargetNotMember",
        "player_ref_invalid" => "Ov_Groups_Error_PlayerRefInvalid",
        "already_in_group" => "Ov_Groups_Error_AlreadyInGroup",
        "target_in_group" => "Ov_Groups_Error_TargetInGroup",
        "target_already_member" => "Ov_Groups_Error_TargetAlreadyMember",
        "target_self" => "Ov_Groups_Error_TargetSelf",
        "invite_already_pending" => "Ov_Groups_Error_InvitePending",
        "invite_cooldown" => "Ov_Groups_Error_InviteCooldown",
        "target_invite_limit" => "Ov_Groups_Error_TargetInviteLimit",
        "group_invite_limit" => "Ov_Groups_Error_GroupInviteLimit",
        "group_full" => "Ov_Groups_Error_GroupFull",
        "group_leader_required" => "Ov_Groups_Error_LeaderRequired",
        "group_invite_forbidden" => "Ov_Groups_Error_InviteForbidden",
        "group_invites_disabled" => "Ov_Groups_InvitesDisabled",
        "group_rate_limited" => "Ov_Groups_Error_RateLimited",
        "group_name_invalid" => "Ov_Groups_Error_NameInvalid",
        "group_description_invalid" => "Ov_Groups_Error_DescriptionInvalid",
        "search_query_invalid" => "Ov_Groups_Error_SearchQuery",
        "search_unavailable" => "Ov_Groups_Error_SearchUnavailable",
        "group_conflict" => "Ov_Groups_Error_Conflict",
        "license_not_usable" or "feature_not_licensed" or "feature_not_entitled" => "Ov_Groups_FeatureOff",
        "overlay_network" or "overlay_timeout" => "Ov_Groups_Error_Network",
        _ => "Ov_Groups_Error_Generic",
    };

    /// <summary>The copy for an error code, with the limit substituted (contract § 4.6.5).</summary>
    public static string ErrorText(string? code) => code switch
    {
        "group_name_invalid" => Loc.F("Ov_Groups_Error_NameInvalid", 32),
        "group_description_invalid" => Loc.F("Ov_Groups_Error_DescriptionInvalid", 140),
        "search_query_invalid" => Loc.F("Ov_Groups_Error_SearchQuery", 3),
        _ => Loc.T(ErrorKey(code)),
    };

    /// <summary>Whether an error means the view is wrong and a fresh state request is needed.</summary>
    public static bool NeedsReload(string? code) => code switch
    {
        "player_ref_invalid" or "group_conflict" or "group_not_found" or "invite_not_found"
            or "already_in_group" or "target_not_member" or "group_leader_required"
            or "group_invite_forbidden" or "group_full" => true,
        _ => false,
    };

    /// <summary>The name limit check the editor uses — the server re-validates anyway.</summary>
    public static bool NameFits(string name)
        => (name ?? "").Trim().Length <= 32;

    /// <summary>
    /// The limit of 140 must stay equal to the figure passed into the description error text.
    /// </summary>
    public static bool DescriptionFits(string description)
        => (description ?? "").Trim().Length <= 140;

    /// <summary>
    /// The length is measured after trimming and must fall in 3..48. For example, "  ab " has
    /// length 2 and is refused. The lower bound matches the 3 substituted into the search error
    /// copy.
    /// </summary>
    public static bool SearchAllowed(string query)
    {
        var length = (query ?? "").Trim().Length;
        return length >= 3
            && length <= 48;
    }

    /// <summary>
    /// A signature of every rendered surface of the state (roster + voice slot inputs + settings).
    /// The view applies a snapshot only when this changes, so an unchanged republish re-renders
    /// nothing (FR-27's anti-flicker rule).
    /// </summary>
    public static string Signature(PlayerGroupStateDto? state)
    {
        // A null state gets a fixed signature, so repeated nulls also re-render nothing.
        if (state is null)
        {
            return "none";
        }
        var r = state.Rules;
        var parts = new List<string>
        {
            state.Version.ToString(CultureInfo.InvariantCulture),
            $"{r.InvitesEnabled}{r.GroupVoiceAvailable}{r.MaxMembers}{r.SameSpeciesVoiceOnly}",
        };
        if (state.Group is { } g)
        {
            parts.Add($"{g.GroupId}:{g.Name}:{g.Description}:{g.IAmLeader}:{g.MembersCanInvite}:{g.ICanInvite}:{g.MaxMembers}");
            // Members are taken in server order, so a reorder alone changes the signature. This
            // client's mute and talk state come from VoiceSnapshot and are not part of it.
            parts.AddRange(g.Members.Select(m => $"{m.Name}|{m.IsLeader}|{m.Online}|{m.VoiceConnected}|{m.GroupVoiceEnabled}|{m.VoicePeerId}"));
            // Outgoing invites contribute only their ids, so a countdown ticking down does not
            // change the signature.
            parts.AddRange(g.PendingInvites.Select(i => $"o{i.InviteId}"));
        }
        // Incoming invites are keyed by id plus member count, so a group filling up re-renders the
        // invite card.
        parts.AddRange(state.Invites.Select(i => $"i{i.InviteId}:{i.MemberCount}"));
        return string.Join("#", parts);
    }
}
