namespace Alvefen.Contracts;

/// Server role + capability read model.
public sealed record PermissionSetDto(ServerRole Role, IReadOnlyList<string> Capabilities);

/// Map position.
public sealed record PositionDto(double X, double Y, double Z, double? Yaw);

/// One Prime-quest goal.
public sealed record PrimeQuestDto(int Index, string Name, bool Done);

/// Prime status read model.
public sealed record PrimeStatusDto(
    bool Eligible, bool IsElder, int Completed, int Required, int Total,
    IReadOnlyList<PrimeQuestDto> Quests);

/// Vital gauges.
public sealed record VitalsDto(
    double Health, double MaxHealth,
    double Hunger, double MaxHunger,
    double Thirst, double MaxThirst);

/// Per-character profile.
public sealed record CharacterDto(
    string? Species, bool? Female, double Growth,
    VitalsDto Vitals, PrimeStatusDto Prime);
