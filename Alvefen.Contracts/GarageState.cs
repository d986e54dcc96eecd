namespace Alvefen.Contracts;

/// <summary>Runtime player state known by the game object. The server still recomputes gates from ledger records.</summary>
public sealed record GaragePlayerState(
    bool Online,
    bool HasLiveDino,
    string? LiveSpecies,
    double? HealthPercent,
    int? Parked = null,
    int? MaxParked = null);
