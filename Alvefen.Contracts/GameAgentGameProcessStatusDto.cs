namespace Alvefen.Contracts;

/// <summary>
/// Agent → panel: stan procesu gry i zmiana konfiguracji z panelu.
///
/// Używane przez panel do:
///  - bloku "Game Admins" na detail page (zmiana AdminsChangedAt + czas startu procesu),
///  - oceny, czy admins.txt (ładowany tylko na starcie) jest już widoczny dla działającej
///    gry — sam zapis pliku NIE przeładowuje ról; gdy plik zmienił się po starcie, panel
///    musi pokazać, że potrzebny jest restart gry.
///
/// Ten DTO mówi panelowi, kiedy runtime naprawdę ma te same pliki.
/// </summary>
public sealed record GameAgentGameProcessStatusDto(
    DateTimeOffset? StartedAt,
    string Source,
    DateTimeOffset? AdminsChangedAt = null);

/// <summary>
/// Źródło datownika startu procesu gry. <see cref="Host"/> = whitelistowany host
/// adoptuje istniejącą grę (nie zostawiamy osieroconego procesu) — StartedAt to czas
/// adopcji, admin mógł wcześniej zmienić admins.txt.
/// </summary>
public static class GameAgentGameStartSources
{
    public const string Own = "own";
    public const string Host = "host";
    public const string Unknown = "unknown";

    /// <summary>
    /// Ordinal comparison makes membership exact and case-sensitive, so "Own" or "HOST" is not in
    /// the set. Any new source constant must also be added here.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Own, Host, Unknown,
    };
}
