/*
 * Request to grant a skin by id, where a null Count leaves the amount unspecified.
 */
namespace Alvefen.Contracts;

public sealed record GrantSkinRequestDto(string SkinId, int? Count, string Reason);
