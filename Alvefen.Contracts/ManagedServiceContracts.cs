/*
 * Two sealed records carry a managed service action's outcome and its log lines.
 */
namespace Alvefen.Contracts;

public sealed record ManagedServiceActionResultDto(bool Success, string Message);

/// <summary>
/// Output and error lines stay in two separate lists.
/// </summary>
public sealed record ManagedServiceLogsDto(IReadOnlyList<string> OutputLines, IReadOnlyList<string> ErrorLines);
