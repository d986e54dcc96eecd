namespace Alvefen.Contracts;

/// <summary>Current mapStyle mirror state.</summary>
public sealed record MapStyleMirrorStatusDto(
    int Categories,
    int Pois,
    DateTimeOffset UpdatedAt);
