/*
 * Records for a tenant archive result and a tenant delete request.
 */
namespace Alvefen.Contracts;

public sealed record ArchiveTenantResponseDto(
    Guid Id,
    bool IsArchived,
    DateTimeOffset? ArchivedAt);

public sealed record DeleteTenantRequestDto(string? ConfirmDisplayName);
