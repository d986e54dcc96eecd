/*
 * Defines the messages for syncing an admin file and the fixed set of error-kind strings. The
 * desired record carries a sequence number plus desired and written entry lists, and the state
 * record reports the result. Both records open with the same V, Type and Seq fields.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <summary>
/// Desired admin-file content sent from the panel to the agent.
/// </summary>
public sealed record GameAgentAdminsDesiredDto(
    int V,
    string Type,
    long Seq,
    IReadOnlyList<string> Desired,
    IReadOnlyList<string> Written);

/// <summary>
/// Reports the outcome through Applied and PendingRestart flags, Present and Manual entry lists,
/// and an Error string.
/// </summary>
public sealed record GameAgentAdminsStateDto(
    int V,
    string Type,
    long Seq,
    bool Applied,
    IReadOnlyList<string> Present,
    IReadOnlyList<string> Manual,
    bool PendingRestart,
    string Error);

/// <summary>
/// Admin-file failure kinds shared between agent and panel.
/// </summary>
public static class GameAgentAdminErrors
{
    public const string Missing = "missing";
    public const string Unreadable = "unreadable";
    public const string AccessDenied = "access_denied";
    public const string Locked = "locked";
    public const string Malformed = "malformed";
    public const string VerifyFailed = "verify_failed";
    public const string Changed = "changed_concurrently";
    public const string BackupFailed = "backup_failed";
    public const string InvalidRequest = "invalid_request";
    public const string ReparsePoint = "reparse_point";
    public const string Unknown = "unknown";

    /// <summary>
    /// Ordinal comparison makes membership exact and case-sensitive, so "Locked" is not found.
    /// </summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>([Missing, Unreadable, AccessDenied, Locked, Malformed, VerifyFailed,
                Changed, BackupFailed, InvalidRequest, ReparsePoint, Unknown], StringComparer.Ordinal);
}
