namespace Alvefen.Contracts;

/// <summary>Wirksames Limit eines Servers. Max null = unbegrenzt.</summary>
public sealed record EffectiveLimitDto(string Key, int? Max, string Source);
