using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

/// <summary>
/// The viewer's AldaDex standing on ONE server, as the panel's own layout reports it.
/// Pure data — no I/O — so the mapping can be proven without a Chromium runtime.
/// </summary>
/// <param name="Features">
/// The feature grants the panel enables for this server (gameServers, files, rbac, …).
/// This is the only layer that would answer "does this viewer have the Files page",
/// so a page whose feature the viewer lacks must not render at all.
/// </param>
/// <param name="Permissions">Exactly the permission keys the panel sent for the viewer.</param>
/// <param name="PlatformOwner">
/// True when the viewer owns the AldaDex PLATFORM (grants `all`) — read from the same
/// layout data, exactly like the server owner. Naming the flag keeps "all rights" distinct
/// from ownership of one particular server.
/// </param>
public sealed record AldaDexServerAccess(
string ServerId, bool IsOwner, bool CanManageAdmins,
IReadOnlySet<string> Features, IReadOnlySet<string> Permissions, bool PlatformOwner = false)
{
    public static AldaDexServerAccess Create(
        string serverId, bool isOwner, bool canManageAdmins,
        IEnumerable<string> features, IEnumerable<string> permissions,
        bool platformOwner = false)
    {
        return new AldaDexServerAccess(
            serverId, isOwner, canManageAdmins,
            new HashSet<string>(features, System.StringComparer.Ordinal),
            new HashSet<string>(permissions, System.StringComparer.Ordinal),
            platformOwner);
    }
}

/// <summary>
/// Reads the access data from AldaDex's own layout components in the panel's RSC payload.
///
/// The layout's appSidebarProps list every server, so the wanted server's OWN entry
/// (matched by id) carries exactly what that server's layout would see: the `isOwner` /
/// `canManageAdmins` booleans and the `perms` / `features` string arrays.
///
/// `isOwner` is `boolean`; `canManageAdmins` `boolean`; `perms`/`features` `string[]`. A shape
/// violation reports Invalid, which callers must treat as fail-closed (no admin chrome).
/// </summary>
public static class AldaDexAccessParser
{
    /// <summary>
    /// Finds the first layout component that carries props and maps its entry for
    /// <paramref name="serverId"/>. Unknown when no component carries props.
    /// </summary>
    public static (AldaDexAccessState State, AldaDexServerAccess? Access) Parse(
        AldaDexRscPayload payload, string serverId)
    {
        // Both components carry the same appSidebarProps in the layout; each parse is complete,
        // so the first component that has props sources the entry we need.
        foreach (var (component, platformOwnerKey) in LayoutComponents)
        {
            var props = payload.FindComponentPropsJson(component);
            if (props is not null)
            {
                return ParsePropsJson(props, serverId, platformOwnerKey);
            }
        }

        return (AldaDexAccessState.Unknown, null);
    }

    // The layout's appSidebarProps ride on these two components; each names the top-level
    // key that is read as the platform-owner flag for that component.
    internal static readonly (string Component, string PlatformOwnerKey)[] LayoutComponents =
    {
        ("AppSidebar", "isOwner"),
        ("AppShell", "platformOwner"),
    };

    /// <summary>
    /// The same mapping over the extracted JSON sub-object (isolated for tests). Returns
    /// NotMember when the panel is reachable but this server isn't in its list; Invalid when
    /// the shape is violated: perms/features arrays + the ownership booleans.
    /// `platformOwner` reads the top-level key `platformOwnerKey` names (see LayoutComponents).
    /// </summary>
    public static (AldaDexAccessState State, AldaDexServerAccess? Access) ParsePropsJson(
        string appSidebarPropsJson, string serverId, string platformOwnerKey = "isOwner")
    {
        if (string.IsNullOrWhiteSpace(serverId))
        {
            return (AldaDexAccessState.Invalid, null);
        }

        try
        {
            using var doc = JsonDocument.Parse(appSidebarPropsJson, new JsonDocumentOptions { MaxDepth = 256 });
            if (!doc.RootElement.TryGetProperty("servers", out var servers) ||
                servers.ValueKind != JsonValueKind.Array)
            {
                return (AldaDexAccessState.Invalid, null);
            }

            foreach (var entry in servers.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object ||
                    !entry.TryGetProperty("id", out var idElement) ||
                    idElement.ValueKind != JsonValueKind.String)
                {
                    return (AldaDexAccessState.Invalid, null);
                }

                if (!string.Equals(idElement.GetString(), serverId, System.StringComparison.Ordinal))
                {
                    continue;
                }

                if (!entry.TryGetProperty("isOwner", out var ownerElement) ||
                    ownerElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    return (AldaDexAccessState.Invalid, null);
                }

                var canManageAdmins = entry.TryGetProperty("canManageAdmins", out var can) &&
                                      can.ValueKind == JsonValueKind.True;

                if (!TryStrings(entry, "perms", out var permissions) ||
                    !TryStrings(entry, "features", out var features))
                {
                    return (AldaDexAccessState.Invalid, null);
                }

                // The platform-owner flag sits on the props root, not on the server entry;
                // the caller chooses which key its component uses — see LayoutComponents.
                var platformOwner = doc.RootElement.TryGetProperty(platformOwnerKey, out var ownerFlag) &&
                                    ownerFlag.ValueKind == JsonValueKind.True;

                return (
                    AldaDexAccessState.Granted,
                    AldaDexServerAccess.Create(
                        serverId, ownerElement.GetBoolean(), canManageAdmins, features, permissions, platformOwner));
            }

            return (AldaDexAccessState.NotMember, null);
        }
        catch (JsonException)
        {
            return (AldaDexAccessState.Invalid, null);
        }
    }

    private static bool TryStrings(JsonElement entry, string property, out List<string> values)
    {
        values = new List<string>();
        if (!entry.TryGetProperty(property, out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            values.Add(item.GetString()!);
        }

        return true;
    }
}

/// <summary>
/// One admin page's access requirement, DECLARED ONCE. The sidebar menu and the page
/// renderers both take this, so a page's feature/permission rule cannot drift between
/// the menu and the data behind it.
///
/// A user must satisfy ALL of: the `feature` capability (null = no feature gate),
/// the exact `perm` permission (null = none), ANY one of `anyPerm` (null = n/a),
/// `ownerOnly` (server owner), and — when `platformOwnerOnly` — the platform-owner flag.
/// </summary>
/// <param name="Feature">Capability the panel must enable for the viewer; null = none.</param>
/// <param name="Permission">Exact permission required; null = none.</param>
/// <param name="AnyPermission">Pass when ANY of these is held; null = not applicable.</param>
/// <param name="OwnerOnly">Only the server owner may see it.</param>
/// <param name="Evidence">A note naming the source of the rule.</param>
/// <param name="RequiredFeatures">The operation's OWN feature grants: every named feature must be
/// among the viewer's access features, independent of the admin area's feature. Null/empty
/// adds no constraint.</param>
/// <param name="PlatformOwnerOnly">Only the AldaDex platform owner may see it —
/// AND'd with every other constraint.</param>
public sealed record AdminAccessRequirement(
string? Feature = null,
string? Permission = null,
IReadOnlyList<string>? AnyPermission = null,
bool OwnerOnly = false,
string Evidence = "",
IReadOnlyList<string>? RequiredFeatures = null,
bool PlatformOwnerOnly = false)
{
    /// <summary>
    /// A single-page gate: one feature, one exact permission (anyPerm null = n/a).
    /// </summary>
    public static AdminAccessRequirement Page(string feature, string perm, string evidence) =>
        new(feature, perm, null, false, evidence);

    /// <summary>Owner-only gate (no feature/permission). Not platform-owner-only.</summary>
    public static AdminAccessRequirement Owner(string evidence) =>
        new(null, null, null, true, evidence);

    /// <summary>
    /// Passes one server's access. PlatformOwnerOnly is checked FIRST, then the features,
    /// the server-owner requirement and the permissions.
    /// </summary>
    public bool Allows(AldaDexServerAccess access)
    {
        if (access is null)
        {
            return false;
        }

        if (PlatformOwnerOnly && !access.PlatformOwner)
        {
            return false;
        }

        if (Feature is not null && !access.Features.Contains(Feature))
        {
            return false;
        }

        // The operation's own feature grants: a viewer the panel grants the page but whose
        // FEATURE is gated off is not offered the button.
        if (RequiredFeatures is not null && RequiredFeatures.Any(f => !access.Features.Contains(f)))
        {
            return false;
        }

        if (OwnerOnly && !access.IsOwner)
        {
            return false;
        }

        // A server owner is exempt from the layout's permission filter (isOwner bypass),
        // so only non-owners are filtered by perms.
        if (Permission is not null && !access.IsOwner && !access.Permissions.Contains(Permission))
        {
            return false;
        }

        if (AnyPermission is not null && !access.IsOwner)
        {
            if (!AnyPermission.Any(access.Permissions.Contains))
            {
                return false;
            }
        }

        return true;
    }
}
