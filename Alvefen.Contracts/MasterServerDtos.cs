namespace Alvefen.Contracts;

/// <summary>
/// Current garage-limits mirror state.
/// </summary>
public sealed record GarageLimitsMirrorStatusDto(
    int DefaultMax,
    int RoleLimits,
    DateTimeOffset UpdatedAt);
