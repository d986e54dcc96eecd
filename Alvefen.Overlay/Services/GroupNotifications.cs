using System;
using System.Collections.Generic;
using System.Linq;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Turns <see cref="PlayerGroupStateDto"/>  heartbeats into in-game notifications. Two
/// signals only: new group invites (<c>invites</c> stays on the heartbeat until answered), and this player
/// being dissolved / striped of leadership — diffed against the next sync, every other event being the
/// player's own doing.
/// </summary>
public static class GroupNotifications
{
    public enum Kind
    {
        /// <summary><c>[INVITE TO GROUP: group name, player name]</c> — one per distinct pending invite.</summary>
        InviteReceived,

        /// <summary><c>[NO LONGER IN GROUP! group name]</c> — dissolved by the leader or kicked.</summary>
        NoLongerInGroup,

        /// <summary><c>[YOU ARE THE GROUP LEADER, group name]</c> — the leader role changed hands to us.</summary>
        BecameLeader
    }

    public sealed record Event(Kind Kind, string Key, string GroupName, string? FromName = null);

    /// <summary>
    /// Diffs two syncs into notification events. <paramref name="knownInviteIds"/> are the invite ids the
    /// overlay has already announced this session (so polling doesn't repeat them);
    /// <paramref name="ownAction"/> suppresses the group-state events after one the player performed
    /// themselves.
    /// </summary>
    public static IReadOnlyList<Event> Diff(PlayerGroupStateDto? previous, PlayerGroupStateDto current,
        IReadOnlySet<string> knownInviteIds, bool ownAction, DateTimeOffset now)
    {
        var events = new List<Event>();
        // Expired invites and already announced ones are skipped. Invites still fire after an own
        // action or on the first sync.
        foreach (var invite in current.Invites.Where(i => i.ExpiresAt > now && !knownInviteIds.Contains(i.InviteId)))
            events.Add(new Event(Kind.InviteReceived, "group-invite:" + invite.InviteId,
                GroupsPresentation.InviteGroupName(invite), invite.FromName));

        var was = previous?.Group;
        // With no previous group there is nothing to lose or take over, so only invites can fire.
        if (ownAction || was == null)
            return events;

        var now2 = current.Group;
        // Switching to a different group id also counts as leaving the old one. Keys carry the
        // sync version, so losing a rejoined group again yields a new key.
        if (now2 == null || now2.GroupId != was.GroupId)
            events.Add(new Event(Kind.NoLongerInGroup,
                $"group-gone:{was.GroupId}:{current.Version}", GroupsPresentation.DisplayName(was)));
        else if (now2.IAmLeader && !was.IAmLeader)
            events.Add(new Event(Kind.BecameLeader,
                $"group-leader:{now2.GroupId}:{current.Version}", GroupsPresentation.DisplayName(now2)));
        return events;
    }
}
