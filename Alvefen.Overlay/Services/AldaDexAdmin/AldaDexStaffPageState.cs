/*
 * Immutable records holding staff members and roles, where each role carries an id, a name and its
 * permission strings.
 */
using System.Collections.Generic;

namespace Alvefen.Overlay.Services.AldaDexAdmin;

public sealed record AldaDexStaffPageRole(string Id, string Name, IReadOnlyList<string> Permissions);

/// <summary>
/// IsOwner and IngameAdminFeature default to false when omitted.
/// </summary>
public sealed record AldaDexStaffPageState(IReadOnlyList<AldaDexStaffPageMember> Members, IReadOnlyList<AldaDexStaffPageRole> Roles, bool IsOwner = false, bool IngameAdminFeature = false);
