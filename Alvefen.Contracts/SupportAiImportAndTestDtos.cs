namespace Alvefen.Contracts;

/// <summary>Result of applying an uploaded AI knowledge bundle.</summary>
public sealed record SupportAiImportResultDto(
    int Added,
    int Updated = 0,
    int Conflicts = 0,
    int Removed = 0);

/// <summary>Result of a bulk approval of AI knowledge articles.</summary>
public sealed record SupportAiBulkApproveResultDto(
    int Approved,
    int Archived,
    int Skipped);

/// <summary>Question sent to a support-AI reply test.</summary>
public sealed record SupportAiTestRequestDto(
    string Question);

/// <summary>Outcome of one support-AI reply test.</summary>
public sealed record SupportAiTestResultDto(
    bool Ok,
    string Answer,
    bool Handoff,
    IReadOnlyList<string>? Articles,
    int InputTokens,
    int OutputTokens,
    decimal CostEur,
    string? Error);

/// <summary>Per-ticket AI settings for the operator hover tooltip.</summary>
public sealed record SupportAiTicketStateDto(
    Guid TicketId,
    bool Applicable,
    string Mode,
    string Reason,
    int Replies,
    decimal CostEur,
    string Language,
    DateTimeOffset? UpdatedAt,
    string? ChangedBy);
