/*
 * Response record with a success flag, error text and an optional auto-ban length in hours.
 */
namespace Alvefen.Contracts;

public sealed record WarnPlayerResponseDto(bool Ok, string Error, double? AutoBanHours);
