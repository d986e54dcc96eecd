using System;
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services;

/// <summary>
/// Owner preview gating: tracks, per session (account + server), whether
/// the backend confirmed the account as owner of the active server. Any
/// change of session clears the answer so it is checked again instead of
/// carried over.
/// </summary>
public sealed class OwnerPreviewAccess
{
    /// <summary>An owner answer is re-checked no more often than this.</summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(3);

    /// <summary>Gap before retrying after a failed attempt.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(1);

    private string? _sessionKey;
    private DateTime _nextCheckAt = DateTime.MinValue;

    public bool IsOwner { get; private set; }
    public bool InFlight { get; private set; }

    /// <summary>A check of the current session completed (as opposed to
    /// never ran, still in flight, or failed and awaits its retry).</summary>
    public bool Answered { get; private set; }

    /// <summary>Identity of the current session, for matching an async
    /// completion to the session that started it.</summary>
    public string? SessionKey => _sessionKey;

    /// <summary>Stable per (account, server) identity. Null when either
    /// is unknown, in which case preview gating stays off.</summary>
    public static string? KeyFor(Guid? userId, Guid? serverId)
    {
        if (userId is not { } user || serverId is not { } server ||
            user == Guid.Empty || server == Guid.Empty)
        {
            return null;
        }

        return $"{user:N}|{server:N}";
    }

    /// <summary>Server owner, judged from the active server's permission
    /// set.</summary>
    public static bool IsOwnerRole(PermissionSetDto? permissions)
    {
        return permissions is not null
            && permissions.Role == ServerRole.Owner;
    }

    /// <summary>Whether the preview is open: owner role, confirmed owner,
    /// waiting for the server, and the same session.</summary>
    public bool IsOpenFor(OverlayGateState state, string? sessionKey, bool ownerRole)
    {
        return ownerRole
            && IsOwner
            && state == OverlayGateState.WaitingForServer
            && sessionKey is not null
            && sessionKey == _sessionKey;
    }

    /// <summary>Track the current session (account + server). Any change
    /// onto another session clears the preview grant and the recheck
    /// schedule, so a preview earned for one account/server can never
    /// survive into another.</summary>
    public void Observe(string? sessionKey)
    {
        if (sessionKey == _sessionKey)
        {
            return;
        }

        _sessionKey = sessionKey;
        IsOwner = false;
        Answered = false;
        InFlight = false;
        _nextCheckAt = DateTime.MinValue;
    }

    /// <summary>Whether the current session needs a fresh check: session
    /// known, owner role, not already in flight, and the schedule is due.
    /// Owner is checked again after <see cref="RecheckInterval"/>, a
    /// non-owner answer is kept until the session changes.</summary>
    public bool ShouldCheck(OverlayGateState state, string? sessionKey, bool ownerRole, DateTime nowUtc)
    {
        Observe(sessionKey);

        if (sessionKey is null
            || !ownerRole
            || InFlight)
        {
            return false;
        }

        if (state == OverlayGateState.EmptyStateReady && Answered)
        {
            return false;
        }

        if (state != OverlayGateState.WaitingForServer
            && state != OverlayGateState.EmptyStateReady)
        {
            return false;
        }

        return nowUtc >= _nextCheckAt;
    }

    public void Begin()
    {
        InFlight = true;
    }

    /// <summary>Apply a completed check. A non-null <paramref name="access"/>
    /// or a set <paramref name="denied"/> flag is a definite answer; with
    /// neither, the check failed and is retried after
    /// <see cref="RetryAfterFailure"/>. Returns whether the owner answer
    /// changed, so the caller re-applies the gate once.</summary>
    public bool Complete(string? sessionKey, Guid activeServerId, OverlayAdminAccessDto? access, bool denied, DateTime nowUtc)
    {
        if (sessionKey != _sessionKey)
        {
            return false;
        }

        InFlight = false;
        bool wasOwner = IsOwner;
        if (access is not null || denied)
        {
            IsOwner = access is not null
                && access.IsServerOwner
                && access.ServerId == activeServerId;
            Answered = true;
            _nextCheckAt = IsOwner ? nowUtc + RecheckInterval : DateTime.MaxValue;
        }
        else
        {
            _nextCheckAt = nowUtc + RetryAfterFailure;
        }

        return IsOwner != wasOwner;
    }
}
