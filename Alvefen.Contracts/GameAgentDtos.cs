/*
 * Declares immutable positional records carrying game agent error, update policy, config, release
 * manifest and update status data. Each gets value-based equality and a constructor whose
 * parameter order positional callers rely on.
 */
using System;
using System.Collections.Generic;

namespace Alvefen.Contracts
{
    public sealed record GameAgentErrorDto(
        string Code,
        string Message
    );

    public sealed record GameAgentUpdatePolicyDto(
        int V,
        string Type,
        bool AutoUpdate,
        string LatestVersion
    );

    public sealed record GameAgentConfigDto(
        string ServerId,
        string State,
        string Message,
        DateTimeOffset? LastWriteUtc,
        long? SizeBytes,
        string Sha256,
        bool HasGameStateSection,
        IReadOnlyList<string> AdminSteamIds,
        GameAgentProcessDto Process
    );

    /// <summary>
    /// Channel, Signature and KeyId default to null, so callers may stop after BuiltAt. New
    /// optional members belong after KeyId to keep existing calls compiling.
    /// </summary>
    public sealed record GameAgentReleaseManifestDto(
        string Version,
        string File,
        string Sha256,
        long Size,
        DateTimeOffset BuiltAt,
        string? Channel = null,
        string? Signature = null,
        string? KeyId = null
    );

    public sealed record GameAgentUpdateStatusDto(
        string State,
        bool AutoUpdate,
        string Channel,
        string? AvailableVersion,
        DateTimeOffset? LastCheckAt,
        string? LastUpdatedFrom,
        DateTimeOffset? LastUpdatedAt,
        string? LastError
    );
}
