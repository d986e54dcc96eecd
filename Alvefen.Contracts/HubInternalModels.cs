namespace Alvefen.Contracts;

/// <summary>Body for <see cref="AlvefenInternalRoutes.HubGuildProfileUpdated"/>.</summary>
public sealed record HubGuildProfileDto(
    string GuildId,
    string BrandName,
    string AccentColor,
    IReadOnlyList<string> StaffRoleIds,
    string PlayerPanelUrl,
    IReadOnlyList<string>? Languages = null);
