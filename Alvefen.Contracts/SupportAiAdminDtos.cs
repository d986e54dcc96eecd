namespace Alvefen.Contracts;

/// <summary>Die global konfigurierbaren Support-AI-Einstellungen.</summary>
public sealed record SupportAiSettingsDto(
    bool Enabled,
    string Provider,
    string Model,
    decimal InputPricePerMTokUsd,
    decimal OutputPricePerMTokUsd,
    decimal UsdToEur,
    decimal MonthlyBudgetEur,
    decimal DailyBudgetEur,
    decimal TicketBudgetEur,
    int MaxOutputTokens,
    int MaxInputTokens,
    int MaxRepliesPerTicket,
    int MaxConcurrent,
    int CooldownSeconds,
    int UserRepliesPerHour,
    int RetentionDays,
    string Guidelines);

/// <summary>Ein Provider-Eintrag für das Admin-UI (ohne den Key selbst).</summary>
public sealed record SupportAiProviderInfoDto(string Key, string Label, bool KeyConfigured);

/// <summary>Eine Zeile der Nutzungs-Historie.</summary>
public sealed record SupportAiUsageRowDto(
    DateTimeOffset At,
    int? TicketNumber,
    string Provider,
    string Model,
    int InputTokens,
    int OutputTokens,
    decimal CostEur,
    string Outcome,
    string? Error);
