namespace Alvefen.Contracts;

/// <summary>
/// Agent → panel: stan czytnika Nutrition. Osadzony w <c>GameAgentStatusFrameDto.Nutrition</c>.
///
/// Skrótowy stan UI:
///  - "disabled"      → toggle Enabled=false, panel ukrywa sub-blok
///  - "starting"      → gra świeżo wystartowała, agent jeszcze nie zdążył dotrzeć do
///                      pierwszego odczytu w ramach grace startu
///  - "no_process"    → brak żywego procesu gry z włączoną metryką
///  - "ambiguous"     → więcej niż jeden proces gry w sesji — agent nie wie, któremu
///                      można ufać
///  - "access_denied" → OpenProcess/ReadProcessMemory zwrócił ERROR_ACCESS_DENIED
///  - "incompatible"  → agent nie zna schematu odczytu — nie zapisuj typed nutrition
///  - "ok"            → świeże dane pełną ścieżką
///  - "stale"         → były dane, ale agent nie może ich teraz odnowić
///  - "error"         → agent widzi proces, ale czytanie / parsowanie padło
/// </summary>
public sealed record GameAgentNutritionStatusDto(
    string State,
    string? ReaderVersion,
    string? GameBuild,
    DateTimeOffset? LastSampleAt,
    int Players);

public static class GameAgentNutritionStates
{
    /// <summary>
    /// These strings are the wire values carried in State. They are compared verbatim, so renaming
    /// one changes the protocol.
    /// </summary>
    public const string Disabled = "disabled";
    public const string Starting = "starting";
    public const string NoProcess = "no_process";
    public const string Ambiguous = "ambiguous";
    public const string AccessDenied = "access_denied";
    public const string Incompatible = "incompatible";
    public const string Ok = "ok";
    public const string Stale = "stale";
    public const string Error = "error";

    /// <summary>
    /// Ordinal and case-sensitive, so "OK" is not a member; only "ok" is. A state added above must
    /// also be listed here, or a check against this set will not recognise it.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Disabled, Starting, NoProcess, Ambiguous, AccessDenied, Incompatible,
        Ok, Stale, Error,
    };
}
