namespace Alvefen.Contracts;

/// <summary>Result of an extras purchase.</summary>
public sealed record ExtrasPurchaseResultDto(bool Ok, string Message, string Code, long? Balance);
