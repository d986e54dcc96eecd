/*
 * Records for distributing client and server builds. Client versions expose stream and download
 * URLs, server versions group packages that each name a server type and carry a content hash, and
 * a file-selection record gives a file's relative path, length, SHA-256 value and server types.
 * The admin client record adds the original file name and storage path, which the public client
 * record leaves out.
 */
namespace Alvefen.Contracts;

public record ClientVersionDto(
    Guid VersionId,
    string VersionString,
    int VersionNumber,
    string? ReleaseNotes,
    bool IsPublished,
    bool IsMandatory,
    string Channel,
    string ContentType,
    long? ContentLength,
    string StreamUrl,
    string DownloadUrl,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PublishedAt);

public record ServerVersionDto(
    Guid VersionId,
    string VersionString,
    int VersionNumber,
    string? ReleaseNotes,
    string Channel,
    IReadOnlyList<ServerVersionPackageDto> Packages);

/// <summary>
/// Each package repeats its version's identity fields so it can be handled on its own.
/// </summary>
public record ServerVersionPackageDto(
    Guid VersionId,
    string VersionString,
    int VersionNumber,
    string ServerType,
    string? ReleaseNotes,
    string ContentType,
    long? ContentLength,
    string ContentHash,
    string StreamUrl,
    string DownloadUrl);

public record ServerVersionFileSelectionDto(
    string SelectionKey,
    string RelativePath,
    IReadOnlyList<string> ServerTypes,
    long Length,
    string Sha256,
    DateTimeOffset? CreatedAt);

public record AdminClientVersionDto(
    Guid VersionId,
    string VersionString,
    int VersionNumber,
    string? ReleaseNotes,
    bool IsPublished,
    bool IsMandatory,
    string Channel,
    string OriginalFileName,
    string StoragePath,
    string ContentType,
    long? ContentLength,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PublishedAt);
