namespace Alvefen.Contracts;

/// <summary>Live-apply skin payload: colors plus optional variation, pattern and theme.</summary>
public sealed record ApplyLiveSkinRequestDto(
    IReadOnlyDictionary<string, string> Colors,
    int? Variation = null,
    int? Pattern = null,
    int? Theme = null);

/// <summary>Whether the bytes reached the pet. <paramref name="ReadbackMatched"/> null when unverifiable.</summary>
public sealed record ApplyLiveSkinResponseDto(
    bool Sent,
    bool? ReadbackMatched,
    string Transport = "ws-liveskin",
    string? JobId = null);
