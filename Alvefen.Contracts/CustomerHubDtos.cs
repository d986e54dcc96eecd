using System;
using System.Collections.Generic;

namespace Alvefen.Contracts;

/// <param name="StaffRoleIds">Discord role IDs that should receive staff-level access.</param>
/// <param name="PlayerPanelUrl">Absolute URL of the PterodactylPanel instance players see.</param>
/// <param name="ServerId">Optional server to pin as the hub's predicted server.</param>
/// <param name="SyncNicknames">When null, preserves / seeds the default true value.</param>
public sealed record SaveCustomerDiscordHubRequestDto(
    IReadOnlyList<string> StaffRoleIds,
    string PlayerPanelUrl,
    Guid? ServerId = null,
    bool? SyncNicknames = null);

/// <param name="Ok">True when the provision succeeded or was a no-op (idempotent re-run).</param>
/// <param name="Outcome">
/// One of:
/// <c>skipped-disabled</c> (integration not enabled),
/// <c>skipped-no-guild</c> (no Discord guild id on file),
/// <c>no-changes</c> (idempotent re-run — everything already existed),
/// <c>provisioned</c>.
/// </param>
/// <param name="Created">Ordered list of tags created (e.g. "role:Alvefen – Staff", "category:Alvefen – Operations", "channels"). Empty on idempotent re-run.</param>
/// <param name="Message">Human-readable summary of what happened.</param>
/// <param name="TemplatesAdded">Account templates newly appended by provision (Alvefen – manage all servers, or multi-server access when that flag was off).</param>
/// <param name="Warnings">Non-fatal issues (e.g. could not promote owner to Administrator).</param>
public sealed record CustomerHubProvisionResultDto(
    bool Ok,
    string Outcome,
    IReadOnlyList<string> Created,
    string Message,
    IReadOnlyList<string>? TemplatesAdded = null,
    IReadOnlyList<string>? Warnings = null);
