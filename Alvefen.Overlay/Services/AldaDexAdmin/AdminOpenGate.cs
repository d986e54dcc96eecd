/*
 * Caches one approved admin context and its access for a limited time so the caller can skip a
 * recheck. Remember stores a pair only when both name the same server, TryGetFresh returns it
 * until the TTL runs out, and Deny or Invalidate drop it. The static helpers compare contexts and
 * access values.
 */
using Alvefen.Contracts;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed class AdminOpenGate
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);
    private readonly TimeSpan _ttl;
    /// <summary>
    /// Stored pair and the time it was approved; null when nothing is cached.
    /// </summary>
    private (OverlayAdminAccessDto Context, AldaDexServerAccess Access, DateTimeOffset At)? _allowed;

    public AdminOpenGate(TimeSpan? ttl = null) => _ttl = ttl ?? DefaultTtl;

    public OverlayAdminAccessDto? LastContext { get; private set; }

    /// <summary>
    /// A mismatched pair is ignored and leaves both the cache and LastContext unchanged.
    /// </summary>
    public void Remember(OverlayAdminAccessDto context, AldaDexServerAccess access, DateTimeOffset now)
    {
        if (!string.Equals(access.ServerId, context.AldaDexServerId, StringComparison.Ordinal))
            return;

        _allowed = (context, access, now);
        LastContext = context;
    }

    public bool TryGetFresh(DateTimeOffset now, out OverlayAdminAccessDto? context, out AldaDexServerAccess? access)
    {
        // Fresh means age in [0, ttl): with the five-minute default, a pair stored at time t is
        // valid until just before t+5min, and a now earlier than t counts as stale.
        if (_allowed is { } a && now - a.At >= TimeSpan.Zero && now - a.At < _ttl)
        {
            context = a.Context;
            access = a.Access;
            return true;
        }

        context = null;
        access = null;
        return false;
    }

    /// <summary>
    /// Deny keeps LastContext, whereas Invalidate clears it too.
    /// </summary>
    public void Deny() => _allowed = null;

    public void Invalidate()
    {
        _allowed = null;
        LastContext = null;
    }

    public static bool SameServers(OverlayAdminAccessDto guess, OverlayAdminAccessDto actual)
        => guess is not null
           && guess.ServerId == actual.ServerId
           && !string.IsNullOrWhiteSpace(actual.AldaDexServerId)
           && string.Equals(guess.AldaDexServerId, actual.AldaDexServerId, StringComparison.Ordinal);

    /// <summary>
    /// Permissions and Features compare as sets, so order does not matter.
    /// </summary>
    public static bool SameAccess(AldaDexServerAccess a, AldaDexServerAccess b)
        => a.ServerId == b.ServerId
           && a.IsOwner == b.IsOwner
           && a.PlatformOwner == b.PlatformOwner
           && a.CanManageAdmins == b.CanManageAdmins
           && a.Permissions.SetEquals(b.Permissions)
           && a.Features.SetEquals(b.Features);
}
