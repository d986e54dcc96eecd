/*
 * Request and result records for overlay admin actions; each settings record pairs customer server
 * settings with whether the caller can manage them.
 */
namespace Alvefen.Contracts;

public sealed record OverlayAdminVoiceSettingsDto(
    CustomerServerVoiceSettingsDto Settings,
    bool CanManage);

public sealed record OverlayAdminGroupSettingsDto(
    CustomerServerGroupSettingsDto Settings,
    bool CanManage);

/// <summary>
/// Only Message is needed, because Title and DurationSec default to null.
/// </summary>
public sealed record OverlayAdminAnnounceRequestDto(
    string Message,
    string? Title = null,
    int? DurationSec = null);

/// <summary>
/// A bare success can be built from Ok alone.
/// </summary>
public sealed record OverlayAdminCommandResultDto(
    bool Ok,
    string? Code = null,
    string? Message = null);
