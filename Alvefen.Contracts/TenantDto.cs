/*
 * Request record for updating a tenant's active flag and display name, both nullable.
 */
namespace Alvefen.Contracts;

public sealed record UpdateTenantRequestDto(bool? Active, string? DisplayName = null);
