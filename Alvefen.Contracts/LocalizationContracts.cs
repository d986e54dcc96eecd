/*
 * Records for saving a guild's language list and reporting the result: the stored languages,
 * change and profile-refresh flags, and per-content publish outcomes and issues.
 */
namespace Alvefen.Contracts;

public sealed record SaveDiscordGuildLanguagesRequest(IReadOnlyList<string> Languages);

public sealed record DiscordGuildLanguagesResultDto(
    string GuildId,
    IReadOnlyList<string> Languages,
    bool Changed,
    bool ProfilesRefreshed,
    IReadOnlyList<DiscordGuildLanguagePublishDto> Published,
    IReadOnlyList<DiscordGuildLanguageIssueDto> Issues);

public sealed record DiscordGuildLanguagePublishDto(
    string ContentKey,
    string Label,
    bool Success,
    string Outcome,
    string Message);

/// <summary>
/// Each issue groups the errors and the missing Polish entries under one content key and label.
/// </summary>
public sealed record DiscordGuildLanguageIssueDto(
    string ContentKey,
    string Label,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> MissingPolish);
