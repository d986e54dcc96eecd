/*
 * Fixed strings for agent update states and error kinds, each with an All set for membership
 * checks, plus the text that a release-manifest signature covers. Payload trims channel, version,
 * file and hash, and lowercases channel and hash, before joining them. Stray spaces in those
 * fields, or letter case in channel and hash, therefore do not change the signed string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Alvefen.Contracts;

public static class GameAgentUpdateStates
{
    public const string Disabled = "disabled";
    public const string UpToDate = "up_to_date";
    public const string Checking = "checking";
    public const string Downloading = "downloading";
    public const string Installing = "installing";
    public const string Failed = "failed";
    public const string RolledBack = "rolled_back";

    /// <summary>
    /// Ordinal set, so "Failed" and "failed " are not members; only the exact constants match.
    /// </summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>([Disabled, UpToDate, Checking, Downloading, Installing, Failed, RolledBack],
            StringComparer.Ordinal);
}

public static class GameAgentUpdateErrors
{
    public const string ManifestUnreachable = "manifest_unreachable";
    public const string ManifestInvalid = "manifest_invalid";
    public const string SignatureInvalid = "signature_invalid";
    public const string DownloadFailed = "download_failed";
    public const string HashMismatch = "hash_mismatch";
    public const string InstallerFailed = "installer_failed";
    public const string HealthCheckFailed = "health_check_failed";
    public const string Downgrade = "downgrade_refused";

    public static readonly IReadOnlySet<string> All =
        new HashSet<string>([ManifestUnreachable, ManifestInvalid, SignatureInvalid, DownloadFailed,
                HashMismatch, InstallerFailed, HealthCheckFailed, Downgrade], StringComparer.Ordinal);
}

/// <summary>Release-manifest signing payload.</summary>
public static class GameAgentReleaseSigning
{
    /// <summary>
    /// First field of every payload, so changing it changes every payload, and signatures made over
    /// the old text no longer match. Example: channel " Beta ", version "1.2.0", file "a.zip" and
    /// size 42 give "renvirex-gameagent-release-v1|beta|1.2.0|a.zip|&lt;hash&gt;|42".
    /// </summary>
    public const string Purpose = "renvirex-gameagent-release-v1";

    /// <summary>
    /// The signed text: "purpose|channel|version|file|sha256|size" joined by '|'.
    /// Channel (default "stable") and hash are trimmed and lowercased; version and
    /// file are trimmed.
    /// </summary>
    public static string Payload(GameAgentReleaseManifestDto m) => string.Join(
        '|',
        Purpose,
        string.IsNullOrWhiteSpace(m.Channel) ? "stable" : m.Channel.Trim().ToLowerInvariant(),
        m.Version.Trim(),
        m.File.Trim(),
        m.Sha256.Trim().ToLowerInvariant(),
        m.Size.ToString(CultureInfo.InvariantCulture));
}
