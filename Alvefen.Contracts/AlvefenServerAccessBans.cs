/*
 * Records describing account access bans, both as single entries and as a versioned per-server
 * snapshot that lists them.
 */
namespace Alvefen.Contracts;

/// <summary>
/// Unless given, an entry's release source is the classifier's backpanel constant and in-game
/// release is off.
/// </summary>
public record AlvefenServerAccessBanEntryDto(
    string AccountName,
    string Reason,
    string CreatedAt,
    string Status,
    bool IsPermaBan,
    DateTimeOffset? EndsUtc = null,
    string ReleaseSource = AlvefenServerAccessBanLifecycleClassifier.SourceBackpanel,
    bool CanReleaseFromGame = false);

public record AlvefenServerAccessBanSnapshotDto(
    int FormatVersion,
    string ServerName,
    DateTimeOffset GeneratedAtUtc,
    string Source,
    IReadOnlyList<AlvefenServerAccessBanEntryDto> Bans);
