/*
 * Shared constants bounding player group names, descriptions, member counts, invite lifetime and
 * search queries.
 */
using System;

namespace Alvefen.Contracts;

public static class PlayerGroupLimits
{
    public const int MaxNameLength = 32;
    public const int MaxDescriptionLength = 140;
    public const int MinMembers = 2;
    public const int MaxMembers = 20;
    /// <summary>
    /// Readonly rather than const, because a TimeSpan cannot be a compile-time constant.
    /// </summary>
    public static readonly TimeSpan InviteTtl = TimeSpan.FromMinutes(10);
    public const int SearchMinLength = 3;
    public const int SearchMaxResults = 8;
}
